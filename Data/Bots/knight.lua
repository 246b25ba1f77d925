-- The Knight up close: the bash when it is fresh, the sword otherwise.
return {
  style = { range = 50, melee = true, reach = 75 },
  think = function(b)
    local t = b.target
    if t == nil then return end
    b:aimAt(t.x, t.y)
    if t.distance <= 60 and b:chance(0.2) then b:press(Action.SECONDARY)
    elseif t.distance <= b.style.reach then b:press(Action.PRIMARY) end
  end,
}
