-- Stunned: can neither move nor act while it lasts.
local stun = {}

function stun.onTick(status)
  status.target:lockThisTick("all")
end

return stun
