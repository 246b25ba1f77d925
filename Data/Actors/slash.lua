-- The knight's sword stroke: in front of him for a few ticks; it hurts each foe it meets once.
local combat = require("combat")

return {
  onTick = combat.follow,
  onHit = function(self) self:sound("hit") end,
}
