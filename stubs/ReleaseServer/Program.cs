// Stand-in for the GitHub releases API that the update check asks.
// Usage: ReleaseServer <port> <folder>
// Listens on 127.0.0.1 and serves each LiveryLink.v<x.y.z>.zip in the folder as a release; point the
// app and the updater at it with LIVERYLINK_GITHUB_URL=http://127.0.0.1:<port>/
using LiveryLink.ReleaseServer;

var port = int.Parse(args[0]);
var folder = Path.GetFullPath(args[1]);

using var server = new StandInReleaseServer(port, folder);
server.Start();
Console.WriteLine($"Release server listening on 127.0.0.1:{port}, serving {folder}; Enter stops it");
Console.ReadLine();
