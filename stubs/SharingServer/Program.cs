// Stand-in for the livery sharing server, which is another program outside this repository.
// Usage: SharingServer <port> [minimum client version] [server version]
// Listens on 127.0.0.1; "slot <player> <unit>" or "request <player> <unit>" on standard input sends
// that message to the player's client.
using LiveryLink.SharingServer;

var port = int.Parse(args[0]);
var minClientVersion = args.Length > 1 ? new Version(args[1]) : new Version(0, 0);
var serverVersion = args.Length > 2 ? new Version(args[2]) : new Version(1, 0, 0);

using var server = new StandInServer(port, minClientVersion, serverVersion);
server.Start();
Console.WriteLine($"Sharing server listening on 127.0.0.1:{port}");

string? line;
while ((line = Console.ReadLine()) != null)
{
    if (!server.Command(line))
    {
        Console.WriteLine("Usage: slot <player> <unit> | request <player> <unit>");
    }
}
