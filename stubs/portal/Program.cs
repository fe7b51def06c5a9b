// Starts the stand-in portal by hand: dotnet run --project stubs/portal -- http://127.0.0.1:5080/
using PortalStandIn;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: portal-stand-in http://127.0.0.1:PORT/");
    return 2;
}

using var portal = new PortalServer(Path.Combine(AppContext.BaseDirectory, "accounts.json"));
portal.Start(args[0]);
Console.WriteLine($"Stand-in portal listening on {args[0]}. Press Ctrl+C to stop.");
await Task.Delay(Timeout.Infinite);
return 0;
