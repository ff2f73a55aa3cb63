/*
 * Tests UpdateCheck.FindNewerVersion against a loopback HttpListener. The cases are a newer
 * version, equal and older versions, a blank URL, a body that is not a version, and a port with no
 * server.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AtlasPlatform;
using Xunit;

public class UpdateCheckTests
{
    private static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free port, which is read back and released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Serves body at /atlas-performance (404 elsewhere) on loopback and returns the base address.</summary>
    private static string Serve(HttpListener listener, string body)
    {
        string baseUrl = "http://127.0.0.1:" + FreePort() + "/";
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        // Serves requests in the background until the listener stops when it is disposed at the
        // end of the test.
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                // FindNewerVersion appends the app id to the base URL, so this is the path it
                // requests.
                if (ctx.Request.Url.AbsolutePath == "/atlas-performance")
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
        return baseUrl;
    }

    [Fact]
    public void NewerVersionOnTheServer_IsReturned()
    {
        using var listener = new HttpListener();
        string url = Serve(listener, "1.10.0\n");
        // Version compares each component as a number, so 1.10.0 beats 1.9.0 because 10 > 9. Trim
        // removes the trailing newline.
        Assert.Equal("1.10.0", UpdateCheck.FindNewerVersion(url, "atlas-performance", "1.9.0"));
    }

    [Fact]
    public void SameOrOlderVersion_OrBlankUrl_GivesNull()
    {
        using var listener = new HttpListener();
        string url = Serve(listener, "1.0.0");
        Assert.Null(UpdateCheck.FindNewerVersion(url, "atlas-performance", "1.0.0"));
        // The server's 1.0.0 is older than 1.10.0, so the result is null.
        Assert.Null(UpdateCheck.FindNewerVersion(url, "atlas-performance", "1.10.0"));
        // A whitespace URL returns null before any request is made.
        Assert.Null(UpdateCheck.FindNewerVersion(" ", "atlas-performance", "1.0.0"));
    }

    [Fact]
    public void AnswerThatIsNoVersion_OrNoServer_Throws()
    {
        using var listener = new HttpListener();
        string url = Serve(listener, "<html>maintenance</html>");
        // The body has no dot-separated numbers, so Version.Parse throws ArgumentException.
        Assert.Throws<ArgumentException>(() => UpdateCheck.FindNewerVersion(url, "atlas-performance", "1.0.0"));
        // A fresh free port has no listener, so the refused connection surfaces as
        // HttpRequestException.
        Assert.Throws<HttpRequestException>(() => UpdateCheck.FindNewerVersion("http://127.0.0.1:" + FreePort() + "/", "atlas-performance", "1.0.0"));
    }
}
