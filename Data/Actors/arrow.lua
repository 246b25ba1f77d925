-- An arrow flies straight (its damage lands through its collision with a foe) and drops on a hit,
-- at the arena's edge or after its time.
local arrow = {}

function arrow.onTick(self)
  if self.totalTime >= self.time then self:kill() end
end

function arrow.onHit(self)
  self:sound("hit")
  self:kill()
end

function arrow.onBounds(self)
  self:kill()
end

return arrow
