// Stand-in for the BranoMex relay server: the command line that starts it.

namespace BranoMex.Relay;

/// <summary>
/// Starts the relay stand-in: <c>[--address 127.0.0.1] [--port 8080] [--stun-port 8080] [--admin EMAIL]</c>.
/// It runs until Ctrl+C.
/// </summary>
public static class Program
{
    /// <summary>
    /// Reads the options, starts the relay and waits for shutdown.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        string address = "127.0.0.1";
        string? admin = null;
        int port = 8080, stunPort = 8080;
        for (int i = 0; i < args.Length; i += 2)
        {
            string? value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--address" when value != null: address = value; break;
                case "--port" when int.TryParse(value, out port): break;
                case "--stun-port" when int.TryParse(value, out stunPort): break;
                case "--admin" when value != null: admin = value; break;
                default:
                    Console.Error.WriteLine("usage: Relay [--address 127.0.0.1] [--port 8080] [--stun-port 8080] [--admin EMAIL]");
                    return 2;
            }
        }
        await using var relay = await RelayServer.StartAsync(address, port, stunPort, admin);
        Console.WriteLine($"Relay stand-in at {relay.Url}, UDP address echo on port {relay.StunPort}. Ctrl+C stops it.");
        await relay.WaitForShutdownAsync();
        return 0;
    }
}
