-- The Archer keeps its distance and shoots when the line is clear.
return {
  style = { range = 320, minRange = 180, melee = false, reach = 600 },
  think = function(b)
    local t = b.target
    if t == nil then return end
    b:aimLead(tuning.arrow.speed)
    if t.distance <= b.style.reach and b:clearShot(t.x, t.y) then
      if t.distance <= 250 and b:chance(0.15) then b:press(Action.SECONDARY) else b:press(Action.PRIMARY) end
    end
  end,
}
