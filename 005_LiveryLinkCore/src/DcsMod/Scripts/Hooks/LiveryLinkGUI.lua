-- Livery Link GUI hook: tells Livery Link, through the named pipe "livery-link", when the player
-- joins or leaves a multiplayer server. Each message is one JSON line.
local version = '0.0.0'
local pipePath = "\\\\.\\pipe\\livery-link"

local LiveryLink = {}

local function send(message)
	local pipe = io.open(pipePath, "w")
	if pipe == nil then
		log.write("LiveryLink", log.WARNING, "Livery Link is not running (v" .. version .. ")")
		return
	end
	pipe:write(net.lua2json(message) .. "\n")
	pipe:close()
end

function LiveryLink.onPlayerConnect(id)
	if id ~= net.get_my_player_id() or DCS.isServer() then
		return
	end
	local server = net.get_server_host and { net.get_server_host() } or {}
	send({
		messageType = "connect",
		ipAddress = server[1],
		port = server[2],
		playerName = net.get_player_info(id, "name"),
	})
end

function LiveryLink.onSimulationStop()
	send({ messageType = "disconnect" })
end

DCS.setUserCallbacks(LiveryLink)
log.write("LiveryLink", log.INFO, "Livery Link hook v" .. version .. " loaded")
