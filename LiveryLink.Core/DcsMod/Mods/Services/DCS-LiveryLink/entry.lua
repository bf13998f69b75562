-- Declares the Livery Link service mod to DCS World. The version line is written by Livery Link.
declare_plugin("DCS-LiveryLink", {
	installed = true,
	dirName = current_mod_path,
	displayName = _("Livery Link"),
	shortName = "DCS-LiveryLink",
	version = "0.0.0",
	state = "installed",
	developerName = "Livery Link",
	info = _("Tells Livery Link which multiplayer server the player joins, so liveries can be shared."),
})

plugin_done()
