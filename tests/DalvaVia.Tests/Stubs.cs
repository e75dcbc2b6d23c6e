using System.Net;
using System.Net.Sockets;

namespace DalvaVia.Tests;

/// <summary>Finds and starts the stand-ins under stubs/ for the tests.</summary>
public static class Stubs
{
    /// <summary>A loopback port that nothing listens on right now.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
