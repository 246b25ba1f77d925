-- Archer: PRIMARY looses an arrow at the aim; SECONDARY a volley of arrows in a fan.
-- Timing: tuning.archer; the arrows: tuning.arrow.
local combat = require("combat")
local T = tuning.archer

local archer = { actions = {} }

-- The angle from the archer to its aim, or its facing without one.
local function aim(self)
  if self.hasAim then return self:angleToPoint(self.aimX, self.aimY) end
  return self.rotation
end

function archer.actions.shot(self)
  combat.cool(self, "shot", T.shot.cooldown)
  combat.wait(T.shot.windup)
  self:sound("bow")
  self:spawn("arrow", self.x, self.y, aim(self))
  combat.wait(T.shot.recovery)
end

function archer.actions.volley(self)
  combat.cool(self, "volley", T.volley.cooldown)
  combat.wait(T.volley.windup)
  self:sound("bow")
  local at = aim(self)
  local n = T.volley.arrows
  for i = 1, n do
    self:spawn("arrow", self.x, self.y, at + (i - (n + 1) / 2) * T.volley.spread)
  end
  combat.wait(T.volley.recovery)
end

function archer.onTick(self)
  if self.busy then return end
  if self:isHeld(Action.PRIMARY) and combat.ready(self, "shot") then
    self:perform("shot")
  elseif self:isHeld(Action.SECONDARY) and combat.ready(self, "volley") then
    self:perform("volley")
  end
end

function archer.hud(self)
  return {
    shot = combat.charge(self, "shot", T.shot.cooldown),
    volley = combat.charge(self, "volley", T.volley.cooldown),
  }
end

return archer
