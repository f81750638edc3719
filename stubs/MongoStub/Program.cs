// Stand-in for a MongoDB server, for this project's tests and example only: a loopback server
// that the real MongoDB.Driver talks to. Usage: dotnet run --project stubs/MongoStub -- [port]
// (port 0 picks any free port).
using MongoStub;

var port = args.Length > 0 ? int.Parse(args[0]) : 27017;
using var server = new MongoStubServer(port);
Console.WriteLine($"MongoStub listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
