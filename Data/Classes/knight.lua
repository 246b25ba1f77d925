-- Knight: PRIMARY swings the sword at whoever is in front of him; SECONDARY bashes with the
-- shield, which stuns. Timing: tuning.knight; the hits themselves: tuning.slash, tuning.bash.
local combat = require("combat")
local T = tuning.knight

local knight = { actions = {} }

function knight.actions.slash(self)
  combat.cool(self, "slash", T.slash.cooldown)
  self:sound("swing")
  combat.wait(T.slash.windup)
  combat.swing(self, "slash", T.slash.reach)
  combat.wait(T.slash.recovery)
end

function knight.actions.bash(self)
  combat.cool(self, "bash", T.bash.cooldown)
  combat.wait(T.bash.windup)
  combat.swing(self, "bash", T.bash.reach)
  combat.wait(T.bash.recovery)
end

function knight.onTick(self)
  if self.busy then return end
  if self:isHeld(Action.PRIMARY) and combat.ready(self, "slash") then
    self:perform("slash")
  elseif self:isHeld(Action.SECONDARY) and combat.ready(self, "bash") then
    self:perform("bash")
  end
end

function knight.hud(self)
  return {
    slash = combat.charge(self, "slash", T.slash.cooldown),
    bash = combat.charge(self, "bash", T.bash.cooldown),
  }
end

return knight
