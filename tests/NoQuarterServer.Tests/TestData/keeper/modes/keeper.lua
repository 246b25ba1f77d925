-- Keeper: every spawn of a player adds one to the spawn count kept in their saves.
local keeper = {}

function keeper.onSpawn(mode, fighter)
  if mode.isHuman(fighter) then
    local kept = mode.load(fighter) or { spawns = 0 }
    kept.spawns = kept.spawns + 1
    mode.save(fighter, kept)
  end
end

return keeper
