-- Spawn protection (given on respawn): nothing hurts the fighter while it lasts.
local etheral = {}

function etheral.onTick(status)
  status.target:invulnerableThisTick()
end

return etheral
