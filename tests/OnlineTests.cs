using System.Net;
using System.Net.Sockets;
using Xunit;

// Online play against a server on this machine that is not there: the client's own error text shows.
public class OnlineTests
{
    [Fact]
    public void UnreachableServerShowsTheClientsError()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = $"ws://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var output = Runs.Run(Runs.NewPrefs(), "button Skip\nbutton Options\nbutton Online\nbutton Quick match\nframes 90\n", "-chess-server", server);
        Assert.Contains("[label] Looking for an opponent…", output);
        Assert.Contains($"[label] Could not reach the server ({server}).", output);
    }
}
