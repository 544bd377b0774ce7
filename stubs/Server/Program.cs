// Stand-in for the replay and update servers (see ReplayServer.cs).
// dotnet run --project stubs/Server -- [root folder] [port]
var root = args.Length > 0 ? args[0] : "server-data";
var port = args.Length > 1 ? int.Parse(args[1]) : 5080;
var app = ReplayServer.Start(root, port);
Console.WriteLine($"Replay and update server stand-in on http://127.0.0.1:{port}, files under {Path.GetFullPath(root)}");
app.WaitForShutdown();
