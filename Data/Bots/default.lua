-- How a bot plays a class with no playbook of its own: aim at the target and use PRIMARY
-- whenever it is in reach.
return {
  style = { range = 60, melee = true, reach = 80 },
  think = function(b)
    local t = b.target
    if t == nil then return end
    b:aimAt(t.x, t.y)
    if t.distance <= b.style.reach then b:press(Action.PRIMARY) end
  end,
}
