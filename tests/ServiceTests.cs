/*
 * These tests run an HttpListener on a free loopback port and point the login base URL or a
 * download URL at it. Each test answers the one request by hand and checks how
 * UsersService.PerformLogin and Shared.DownloadFileProgress deal with the answer. Theory cases
 * also pin down FormValidator's email and password rules. No host is started.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SyvaRo.Models;
using Xunit;

namespace SyvaRo.Tests;

/// <summary>How UsersService reads the sign-in service's answers and how a download ends, against
/// a listener of the test's own; and the login form's rules.</summary>
public class ServiceTests : AppFixture
{
    [Fact]
    public async Task A_refusal_gives_the_servers_message()
    {
        // A 401 response with a JSON body passes the server's own message through unchanged.
        var result = await LoginAgainst(401, """{ "success": false, "message": "Invalid email or password." }""");

        Assert.False(result.Success);
        Assert.Equal("Invalid email or password.", result.Message);
    }

    [Fact]
    public async Task An_answer_that_is_not_JSON_is_a_failure()
    {
        // A 200 status does not help when the body is not JSON, so the login still fails.
        var result = await LoginAgainst(200, "<html>maintenance</html>");

        Assert.False(result.Success);
        Assert.StartsWith("Failed to process server response for login", result.Message);
    }

    [Fact]
    public async Task An_unreachable_server_is_a_network_error()
    {
        // Nothing listens on a port that FreePort has just released, so the connection is refused.
        Shared.BackendApiBaseUrl = $"http://127.0.0.1:{FreePort()}/";

        var result = await new UsersService().PerformLogin("dana@example.com", "pw");

        Assert.False(result.Success);
        Assert.StartsWith("Network error during login", result.Message);
    }

    [Fact]
    public async Task A_download_that_breaks_off_fails_and_leaves_no_file()
    {
        string url = $"http://127.0.0.1:{FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        string file = Path.Combine(HomeDir, "Modeling_Actions.zip");

        // The download starts before the request is accepted, so it waits for the response.
        var download = Shared.DownloadFileProgress(url + "actions/Modeling_Actions.zip", file, new ProgressBar());
        var context = await listener.GetContextAsync();
        // The response announces 1000 bytes, sends only 100 and then aborts, so the body breaks
        // off.
        context.Response.ContentLength64 = 1000;
        context.Response.OutputStream.Write(new byte[100]);
        context.Response.Abort();

        await Assert.ThrowsAnyAsync<IOException>(() => download);
        // Besides the IOException, the partly written file must be gone.
        Assert.False(File.Exists(file));
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("dana.example.com", false)]
    [InlineData("dana@example", false)]
    [InlineData("Dana <dana@example.com>", false)]
    [InlineData(" dana@example.com ", true)]
    public void Email_rules(string email, bool valid)
    {
        Assert.Equal(valid, FormValidator.ValidateEmail(email, out string error));
        Assert.Equal(valid, error == "");
    }

    [Theory]
    [InlineData("", false)]
    [InlineData(" ", true)]
    public void Password_rules(string password, bool valid)
    {
        Assert.Equal(valid, FormValidator.ValidatePassword(password, out string error));
        Assert.Equal(valid, error == "");
    }

    /// <summary>
    /// Starts the login first so that its request is waiting when the listener accepts it, answers
    /// with the given status and body, and returns the finished result.
    /// </summary>
    private static async Task<LoginResult> LoginAgainst(int status, string body)
    {
        string url = $"http://127.0.0.1:{FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        Shared.BackendApiBaseUrl = url;

        var login = new UsersService().PerformLogin("dana@example.com", "pw");
        var context = await listener.GetContextAsync();
        // PerformLogin adds "login" to the base URL.
        Assert.Equal("/login", context.Request.Url.AbsolutePath);
        context.Response.StatusCode = status;
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.OutputStream.Write(bytes);
        // Closing the response sends it, which lets the awaited login finish.
        context.Response.Close();
        return await login;
    }

    /// <summary>
    /// Binding to port 0 lets the system choose a free port, which is then released for the
    /// caller's listener.
    /// </summary>
    private static int FreePort()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        int port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }
}
