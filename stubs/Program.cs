// Stand-ins for the servers the program talks to, on 127.0.0.1 only: SQL Server (TdsServer.cs, port
// 1433) and the two push services (PushService.cs, port 8080).
// Usage: dotnet run --project stubs -- <data folder> <catalog>=<schema script> ...
var scripts = args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => Path.GetFullPath(a[1]), StringComparer.OrdinalIgnoreCase);
Directory.CreateDirectory(args[0]);
new TdsServer(args[0], scripts).Start(1433);
new PushService(args[0]).Start(8080);
Console.WriteLine("stand-ins listening on 127.0.0.1:1433 (SQL Server) and 127.0.0.1:8080 (push)");
Thread.Sleep(Timeout.Infinite);
