// Starts the TradeLocker stand-in on a loopback port: dotnet run --project stubs -- 5080
var url = $"http://127.0.0.1:{(args.Length > 0 ? args[0] : "5080")}";
var app = TradeLockerStub.StubServer.Create(url);
Console.WriteLine($"TradeLocker stub listening on {url}");
app.Run();
