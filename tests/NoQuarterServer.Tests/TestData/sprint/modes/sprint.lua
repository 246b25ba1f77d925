-- Sprint: Red wins after 90 ticks unless someone scores 5 first; every spawn of a player adds one to
-- the spawn count kept in their saves.
local sprint = {}

function sprint.onStart(mode)
  mode.vars.ticks = 0
end

function sprint.onTick(mode)
  mode.vars.ticks = mode.vars.ticks + 1
  if mode.vars.ticks == 90 then
    mode.win(0)
  end
end

function sprint.onSpawn(mode, fighter)
  if mode.isHuman(fighter) then
    local kept = mode.load(fighter) or { spawns = 0 }
    kept.spawns = kept.spawns + 1
    mode.save(fighter, kept)
  end
end

return sprint
