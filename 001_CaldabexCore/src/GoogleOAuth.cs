using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Caldabex.Core;

/// <summary>
/// Google sign-in for mail access, as an installed app: the browser asks the user, a one-off
/// listener on 127.0.0.1 takes the answer, and the code is traded for a refresh token that is then
/// stored as the account's secret. The endpoints and the client id come from the OAuth client file.
/// </summary>
public static class GoogleOAuth
{
    /// <summary>Name of the OAuth client file looked for in the data folder, then beside the program.</summary>
    public const string ClientFileName = "google-oauth-client.json";
    private const string Scope = "https://mail.google.com/";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The OAuth client of an installed app, as Google's client file describes it.</summary>
    public sealed record OAuthClient(string ClientId, string ClientSecret, string AuthUri, string TokenUri);

    /// <summary>The loaded client; null when no client file ships, and sign-in is then not offered.</summary>
    public static OAuthClient? Client { get; set; }

    /// <summary>Reads the client file ({"installed": {client_id, client_secret, auth_uri, token_uri}}); null when there is none.</summary>
    public static OAuthClient? LoadClient(string baseDir, string dataDir)
    {
        foreach (string dir in new[] { dataDir, baseDir })
        {
            string path = Path.Combine(dir, ClientFileName);
            if (!File.Exists(path)) { continue; }
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("installed", out JsonElement installed)) { root = installed; }
            return new OAuthClient(Text(root, "client_id"), Text(root, "client_secret"),
                Text(root, "auth_uri"), Text(root, "token_uri"));
        }
        return null;
    }

    /// <summary>Trades the stored refresh token for a fresh access token.</summary>
    public static async Task<string> GetAccessTokenAsync(string refreshToken, CancellationToken ct)
    {
        OAuthClient client = Client ?? throw new InvalidOperationException("Google sign-in is not set up.");
        JsonElement answer = await PostTokenAsync(client, new()
        {
            ["client_id"] = client.ClientId,
            ["client_secret"] = client.ClientSecret,
            ["refresh_token"] = refreshToken,
            ["grant_type"] = "refresh_token",
        }, ct).ConfigureAwait(false);
        return Text(answer, "access_token");
    }

    /// <summary>Lets the user sign in in the browser and returns the refresh token to store.</summary>
    public static async Task<string> SignInAsync(string email, Action<string> openBrowser, CancellationToken ct = default)
    {
        OAuthClient client = Client ?? throw new InvalidOperationException("Google sign-in is not set up.");
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string redirect = $"http://127.0.0.1:{port}/";
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        string state = Base64Url(RandomNumberGenerator.GetBytes(16));

        using HttpListener listener = new();
        listener.Prefixes.Add(redirect);
        listener.Start();
        openBrowser(client.AuthUri + "?response_type=code&access_type=offline&prompt=consent"
            + "&client_id=" + Uri.EscapeDataString(client.ClientId)
            + "&redirect_uri=" + Uri.EscapeDataString(redirect)
            + "&scope=" + Uri.EscapeDataString(Scope)
            + "&code_challenge=" + challenge + "&code_challenge_method=S256"
            + "&state=" + state
            + (string.IsNullOrWhiteSpace(email) ? "" : "&login_hint=" + Uri.EscapeDataString(email.Trim())));

        HttpListenerContext context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromMinutes(5), ct).ConfigureAwait(false);
        string? code = context.Request.QueryString["code"];
        bool valid = code != null && context.Request.QueryString["state"] == state;
        byte[] page = Encoding.UTF8.GetBytes(valid
            ? "<html><body>Signed in. You can close this window.</body></html>"
            : "<html><body>Sign-in was not completed.</body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page, ct).ConfigureAwait(false);
        context.Response.Close();
        if (!valid) { throw new InvalidOperationException("Google sign-in was cancelled or refused."); }

        JsonElement answer = await PostTokenAsync(client, new()
        {
            ["client_id"] = client.ClientId,
            ["client_secret"] = client.ClientSecret,
            ["code"] = code!,
            ["code_verifier"] = verifier,
            ["redirect_uri"] = redirect,
            ["grant_type"] = "authorization_code",
        }, ct).ConfigureAwait(false);
        return Text(answer, "refresh_token");
    }

    private static async Task<JsonElement> PostTokenAsync(OAuthClient client, Dictionary<string, string> form, CancellationToken ct)
    {
        using HttpResponseMessage resp = await Http.PostAsync(client.TokenUri, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonElement answer;
        try { answer = JsonDocument.Parse(body).RootElement.Clone(); }
        catch (JsonException) { throw new InvalidOperationException("Google sent an answer that could not be read."); }
        if (!resp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("Google refused the sign-in: " + Text(answer, "error"));
        }
        return answer;
    }

    private static string Text(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) ? v.GetString() ?? "" : "";

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
