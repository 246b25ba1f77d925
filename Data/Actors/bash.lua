-- The knight's shield bash: like the sword, and whoever it meets is stunned (tuning.knight.bash.stun).
local combat = require("combat")
local stun = tuning.knight.bash.stun

return {
  onTick = combat.follow,
  onHit = function(self, other)
    if other.isFighter then other:applyStatus("stun", stun, 0, self.owner) end
  end,
}
