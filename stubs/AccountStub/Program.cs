// A stand-in for the account back end, not the real service (see AccountStubServer.cs).
// Usage: dotnet run --project stubs/AccountStub -- --port 5055
using Tweaker.Stubs;

var at = Array.IndexOf(args, "--port");
var port = at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out var p) ? p : 5055;
using var stub = AccountStubServer.Start(port);
Console.WriteLine($"Account stand-in (not the real service; it grants no licence) listening on {stub.BaseAddress}");
Console.WriteLine("Point the app at it with TWEAKER_ACCOUNT_URL=" + stub.BaseAddress + ". Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
