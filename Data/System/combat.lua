-- What the base classes share: move cooldowns kept in the fighter's vars, waiting inside an
-- action, and the hit actors a move puts in front of the fighter.
local combat = {}

-- Whether the named move is off cooldown.
function combat.ready(self, move)
  return (self.vars[move] or 0) <= world.tick
end

-- Starts the named move's cooldown.
function combat.cool(self, move, ticks)
  self.vars[move] = world.tick + ticks
end

-- How far the named move is off cooldown, 0..1, for the HUD.
function combat.charge(self, move, ticks)
  local left = (self.vars[move] or 0) - world.tick
  if left <= 0 then return 1 end
  return 1 - left / ticks
end

-- Waits `ticks` updates inside an action.
function combat.wait(ticks)
  for _ = 1, ticks do coroutine.yield() end
end

-- Puts the actor `id` `reach` in front of the fighter; it follows the fighter while it lasts
-- (see combat.follow).
function combat.swing(self, id, reach)
  local hit = self:spawn(id, self.x + self.facingX * reach, self.y + self.facingY * reach, self.rotation)
  if hit ~= nil then hit.vars.reach = reach end
  return hit
end

-- One tick of a swing's actor: stays in front of its owner, and is gone after its time.
function combat.follow(self)
  local owner = self.owner
  if owner == nil or owner.ghost or self.totalTime >= self.time then
    self:kill()
    return
  end
  local reach = self.vars.reach or 0
  self:setPosition(owner.x + owner.facingX * reach, owner.y + owner.facingY * reach)
  self.rotation = owner.rotation
end

return combat
