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
	-- The server's address is one string, "host:port" or the host alone on DCS's default port.
	local host = net.get_server_host and net.get_server_host() or ""
	local ipAddress, port = host:match("^(.-):(%d+)$")
	send({
		messageType = "connect",
		ipAddress = ipAddress or host,
		port = tonumber(port) or 10308,
		playerName = net.get_player_info(id, "name"),
	})
end

function LiveryLink.onSimulationStop()
	send({ messageType = "disconnect" })
end

-- Starts Livery Link minimized (-m: closes when DCS exits) from the folder it records in the
-- registry, without waiting; the app lets only one instance run.
local function launch()
	local query = io.popen('reg query "HKCU\\SOFTWARE\\LiveryLink" /v ClientPath 2>nul')
	if query == nil then
		return
	end
	local clientPath = query:read("*a"):match("ClientPath%s+REG_SZ%s+([^\r\n]+)")
	query:close()
	if clientPath then
		os.execute('start "" "' .. clientPath .. '\\LiveryLink.exe" -m')
	end
end

DCS.setUserCallbacks(LiveryLink)
launch()
log.write("LiveryLink", log.INFO, "Livery Link hook v" .. version .. " loaded")
