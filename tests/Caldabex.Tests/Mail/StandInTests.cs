/*
 * Runs the licence service and Google sign-in scripts under python3 on free loopback ports for one
 * test class, then checks the program's licensing and OAuth code against them. StandIns starts
 * each script and polls its port until it accepts TCP connections; Dispose kills whatever was
 * started. Both tests point a static endpoint (Licensing.BaseUrl, GoogleOAuth.Client) at these
 * ports and put the old value back in a finally block, because those statics are shared by the
 * whole test run.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Caldabex.Core;
using Caldabex.Tests.Core;
using Xunit;

namespace Caldabex.Tests.Mail;

/// <summary>The licence service and Google sign-in stand-ins (stubs/*.py), started for the class.</summary>
public sealed class StandIns : IDisposable
{
    /// <summary>
    /// Every started process is recorded here, so Dispose can stop them, including after a failed
    /// start.
    /// </summary>
    readonly List<Process> running = [];
    public int Licence { get; }
    public int Google { get; }

    public StandIns()
    {
        // The two ports come from a single FreePorts call, so they differ; the first goes to the
        // licence service.
        var p = MailServers.FreePorts(2);
        (Licence, Google) = (p[0], p[1]);
        Start("licence_service.py", Licence);
        Start("google_oauth.py", Google);
    }

    void Start(string script, int port)
    {
        var psi = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(MailServers.Root, "stubs", script));
        psi.ArgumentList.Add(port.ToString());
        // The process is recorded before the wait, so a timeout below can still kill it.
        running.Add(Process.Start(psi)!);
        // Up to 100 attempts with a 100 ms sleep after each failed one, which gives a script about
        // ten seconds to start listening; the first successful connect returns.
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
        {
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return; }
            catch (SocketException) { }
        }
        // Stops every script started so far, such as the licence service when the Google script is
        // the one that fails.
        Dispose();
        throw new InvalidOperationException(script + " did not answer on port " + port);
    }

    public void Dispose()
    {
        // Kill runs only on a process still alive, and WaitForExit makes sure it is gone before
        // its handle is disposed; clearing the list leaves nothing for a second Dispose.
        foreach (var p in running) { if (!p.HasExited) p.Kill(); p.WaitForExit(); p.Dispose(); }
        running.Clear();
    }
}

public class StandInTests(StandIns stubs) : IClassFixture<StandIns>
{
    /// <summary>
    /// The token of the running xUnit test, so HTTP calls stop when the test is cancelled.
    /// </summary>
    static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task LicenceRegistration_IsRefused_AndAnUnreachableServiceChangesNothing()
    {
        using var t = new TempStore();
        var lic = new Licensing(t.Store, Path.Combine(t.Dir, "trial.marker"));
        // BaseUrl is static, so it is restored in finally for the other tests.
        string saved = Licensing.BaseUrl;
        try
        {
            Licensing.BaseUrl = $"http://127.0.0.1:{stubs.Licence}";
            // The service refuses the key, and the thrown message must equal the text from
            // Naming.ErrUnknownKey.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => lic.RegisterAsync(" ABCD-1234 ", Ct));
            Assert.Equal(Naming.ErrUnknownKey(), ex.Message);
            Assert.Null(t.Store.GetSetting(SettingsKeys.LicenseKey));
            Assert.False(lic.IsLicensed);

            // A licence stored earlier stays as it is while the service cannot be reached.
            t.Store.SetSetting(SettingsKeys.LicenseKey, "ABCD-1234");
            t.Store.SetSetting(SettingsKeys.LicenseStatus, SettingsKeys.StatusActive);
            // The port was just freed by FreePorts and nothing listens on it, so every request
            // fails to connect.
            Licensing.BaseUrl = $"http://127.0.0.1:{MailServers.FreePorts(1)[0]}";
            // RecheckAsync reports false, the stored licence still counts, no check time is
            // written, and the sales URL comes back as an empty string.
            Assert.False(await lic.RecheckAsync(DateTimeOffset.UtcNow, Ct));
            Assert.True(lic.IsLicensed);
            Assert.Null(t.Store.GetSetting(SettingsKeys.CheckedAt));
            Assert.Equal("", await Licensing.GetSalesUrlAsync(Ct));
        }
        finally { Licensing.BaseUrl = saved; }
    }

    [Fact]
    public async Task GoogleSignIn_GivesARefreshToken_ThatIsTradedForAccessTokens()
    {
        using var t = new TempStore();
        string google = $"http://127.0.0.1:{stubs.Google}";
        // The $$$ raw string treats single braces as literal JSON and {{{…}}} as interpolation, so
        // auth_uri and token_uri point at the local Google server.
        File.WriteAllText(Path.Combine(t.Dir, GoogleOAuth.ClientFileName), $$$"""
            {"installed": {"client_id": "cid", "client_secret": "cs", "auth_uri": "{{{google}}}/auth", "token_uri": "{{{google}}}/token"}}
            """);
        var saved = GoogleOAuth.Client;
        try
        {
            // LoadClient gets both the test binary's folder and the temp folder, and the client
            // file written above is in the temp folder.
            GoogleOAuth.Client = GoogleOAuth.LoadClient(AppContext.BaseDirectory, t.Dir);
            using var browser = new HttpClient();
            Task<string>? page = null;   // the "browser" follows the redirect back to the program's listener
            // The callback receives the authorization URL and starts an unawaited GET; HttpClient
            // follows the server's redirect to the program's own listener, so page ends up holding
            // that listener's reply while SignInAsync finishes and returns the refresh token.
            string refresh = await GoogleOAuth.SignInAsync("me@gmail.com", url => page = browser.GetStringAsync(url, Ct), Ct);
            Assert.Contains("Signed in", await page!);
            Assert.NotEmpty(refresh);
            Assert.NotEmpty(await GoogleOAuth.GetAccessTokenAsync(refresh, Ct));
            // A refresh token the server never issued is refused with InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => GoogleOAuth.GetAccessTokenAsync("forged", Ct));
        }
        finally { GoogleOAuth.Client = saved; }
    }
}
