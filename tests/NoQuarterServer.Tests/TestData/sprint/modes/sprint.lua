-- Sprint: Red wins after 90 ticks unless someone scores 5 first.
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

return sprint
