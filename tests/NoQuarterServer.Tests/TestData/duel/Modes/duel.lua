-- Duel, for the client tests: a spawn shows on the player's UI, "say" writes its argument there,
-- and "win" ends the match for the player's team.
local duel = {}

function duel.onSpawn(mode, fighter)
  mode.setUi(fighter, "status", "fight")
end

function duel.onCommand(mode, fighter, command, arg)
  if command == "say" then
    mode.setUi(fighter, "said", arg)
  elseif command == "win" then
    mode.win(fighter.team)
  end
end

return duel
