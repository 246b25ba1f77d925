-- Spectator: the body a watcher (a spectator seat, or a player with no class) moves the view with.
return {}
