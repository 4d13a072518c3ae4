using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Localization;
using Zennevio.License;
using Zennevio.Stubs.LicenseServer;

namespace Zennevio.License.Tests;

/// <summary>
/// One refusing server on a free loopback port serves every test of the class; Dispose stops and
/// closes its listener.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    public RefusingLicenseServer Server { get; } = RefusingLicenseServer.Start();
    public void Dispose() => Server.Dispose();
}

/// <summary>
/// LicenseClient against the refusing stand-in (or a tiny responder) on 127.0.0.1. The registry machine id and DPAPI are
/// Windows-only, so the client is built with a given machine id and no test reaches a sealed file.
/// </summary>
public sealed class LicenseClientTests : IClassFixture<ServerFixture>, IDisposable
{
    /// <summary>
    /// Only its public key is used, as ServerPublicKey for every client built here; no test signs
    /// with it.
    /// </summary>
    private static readonly RSA TestKey = RSA.Create(2048);   // a throw-away key of the test; the product holds none
    private readonly ServerFixture _fx;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own store folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zlic-" + Guid.NewGuid().ToString("N"));

    public LicenseClientTests(ServerFixture fx) => _fx = fx;

    public void Dispose()
    {
        // FeatureGate.Client is static and some tests set it, so it must be reset.
        FeatureGate.Client = null;
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private LicenseClient NewClient(bool requireSignature = true, string? serverUrl = null)
    {
        // A client uid from an earlier run; a new one would be formatted with a hidden string (GetText197).
        Directory.CreateDirectory(_dir);
        File.WriteAllText(new TokenStore(_dir, "m").ClientUidPath, new string('a', 32));
        // RequireSignature is on unless a test turns it off; the TestKey public key is always
        // supplied.
        var options = new LicenseOptions
        {
            ServerUrl = serverUrl ?? _fx.Server.BaseUrl, StoreDirectory = _dir, RequireSignature = requireSignature,
            ServerPublicKey = Convert.ToBase64String(TestKey.ExportSubjectPublicKeyInfo())
        };
        return new LicenseClient(options, "test-machine");
    }

    [Fact]
    public async Task Refused_login_stays_not_logged_in()
    {
        using var client = NewClient();
        // The server answers /auth/login with 401 and success false, so the client must report
        // failure with a message and stay NotLoggedIn and not admin.
        var (ok, message) = await client.LoginAsync("someone", "secret", remember: true);
        Assert.False(ok);
        Assert.False(string.IsNullOrEmpty(message));
        Assert.Equal(LicenseState.NotLoggedIn, client.Status.State);
        Assert.False(client.IsAdmin);
        // remember only takes effect after a successful login
        Assert.False(File.Exists(new TokenStore(_dir, "m").CredentialsPath));
    }

    [Fact]
    public async Task Resume_without_saved_session_reports_not_logged_in()
    {
        using var client = NewClient();
        LicenseStatus? raised = null;
        client.StatusChanged += s => raised = s;
        // With no session in the store folder, ResumeAsync returns NotLoggedIn and raises
        // StatusChanged with the same object it returns.
        var status = await client.ResumeAsync();
        Assert.Equal(LicenseState.NotLoggedIn, status.State);
        Assert.Same(status, raised);
        Assert.False(status.CanUse);
    }

    [Fact]
    public async Task Refused_catalogs_and_admin_calls_fail_without_data()
    {
        // Signature checking is off, so it cannot be what makes these calls fail.
        using var client = NewClient(requireSignature: false);
        var (ok, _, catalog) = await client.FetchSystemTemplatesAsync();
        Assert.False(ok);
        Assert.Null(catalog);
        // without a session nothing is sent
        Assert.False((await client.PublishSystemTemplateAsync("t1", 2, "{}")).Ok);
        Assert.False((await client.PullProfileAsync()).Ok);
    }

    [Fact]
    public async Task Unreachable_server_fails_every_call_without_throwing()
    {
        using var client = NewClient(requireSignature: false);
        // Changing Options.ServerUrl after construction points the following calls at port 1,
        // where nothing is expected to listen.
        client.Options.ServerUrl = "http://127.0.0.1:1/";
        // Every call must return a failure value rather than throw: null for the update check, and
        // false with a message for catalogs and login.
        Assert.Null(await client.CheckUpdateAsync());
        var (ok, message, _) = await client.FetchSystemTemplatesAsync();
        Assert.False(ok);
        Assert.False(string.IsNullOrEmpty(message));
        Assert.False((await client.LoginAsync("someone", "secret", false)).Ok);
    }

    [Fact]
    public async Task Logout_clears_the_status_and_the_saved_session()
    {
        using var client = NewClient();
        var sessionPath = new TokenStore(_dir, "m").SessionPath;
        // Any file at the session path will do; the server answers /auth/logout with 401, yet
        // LogoutAsync must still delete the file, set NotLoggedIn and raise that state.
        File.WriteAllText(sessionPath, "sealed");
        LicenseStatus? raised = null;
        client.StatusChanged += s => raised = s;
        await client.LogoutAsync();
        Assert.Equal(LicenseState.NotLoggedIn, client.Status.State);
        Assert.Equal(LicenseState.NotLoggedIn, raised?.State);
        Assert.False(File.Exists(sessionPath));
    }

    [Fact]
    public void FeatureGate_blocks_commands_for_a_client_not_logged_in()
    {
        using var client = NewClient();
        FeatureGate.Client = client;
        // An ordinary command name is blocked with GetText9; an AdminOnly name gets GetText8
        // instead, and a Free name passes whatever the state.
        var blocked = FeatureGate.Check("SJ2_SOME_COMMAND");
        Assert.False(blocked.Ok);
        Assert.Equal(StringTable.GetText9(), blocked.Message);
        // admin-only is refused to a non-admin before the login state is looked at
        var admin = FeatureGate.Check(FeatureGate.AdminOnly.First());
        Assert.False(admin.Ok);
        Assert.Equal(StringTable.GetText8(), admin.Message);
        Assert.True(FeatureGate.Check(FeatureGate.Free.First()).Ok);
    }

    [Fact]
    public async Task Unverified_admin_session_with_unreachable_heartbeat_grants_nothing()
    {
        // The session an unsigned login reply with an admin role leaves (a successful login saves it
        // through DPAPI, which Linux lacks, so the test resumes it): no verified heartbeat backs it.
        using var client = NewClient(serverUrl: "http://127.0.0.1:1/");
        await client.ResumeAsync(new SessionData { ServerAuthority = "127.0.0.1:1", Role = StringTable.GetText21() });
        FeatureGate.Client = client;
        Assert.False(FeatureGate.Check("SJ2_SOME_COMMAND").Ok);
        Assert.False(FeatureGate.Check(FeatureGate.AdminOnly.First()).Ok);
    }

    [Fact]
    public async Task Session_last_verified_in_the_future_gets_no_offline_grace()
    {
        using var client = NewClient(serverUrl: "http://127.0.0.1:1/");
        // A LastVerifiedUtc one hour ahead of now must not count as recent, so the unreachable
        // server gives 网络断开 and the gate blocks.
        var status = await client.ResumeAsync(new SessionData { ServerAuthority = "127.0.0.1:1", LastVerifiedUtc = DateTime.UtcNow.AddHours(1) });
        Assert.Equal(LicenseState.网络断开, status.State);
        FeatureGate.Client = client;
        Assert.False(FeatureGate.Check("SJ2_SOME_COMMAND").Ok);
    }

    [Fact]
    public async Task Heartbeat_503_is_no_answer_and_keeps_the_saved_session()
    {
        // Only the heartbeat route answers, with 503; any other route has its connection cut.
        using var server = new Responder(("/license/heartbeat", 503, """{"valid":false,"error":"busy","errorCode":503}"""));
        using var client = NewClient(serverUrl: server.Url);
        var sessionPath = new TokenStore(_dir, "m").SessionPath;
        File.WriteAllText(sessionPath, "sealed");
        // The authority is taken from the Responder's URL so it matches the client's server; the
        // last check was 10 seconds ago.
        var status = await client.ResumeAsync(new SessionData { ServerAuthority = new Uri(server.Url).Authority, LastVerifiedUtc = DateTime.UtcNow.AddSeconds(-10) });
        // With a 503 counted as no answer, the recent check gives 离线宽限, and the session file
        // written above must still exist.
        Assert.Equal(LicenseState.离线宽限, status.State);
        Assert.True(File.Exists(sessionPath));
    }

    [Fact]
    public async Task Installer_already_downloaded_is_used_again_only_with_the_right_hash()
    {
        using var client = NewClient();   // the refusing stand-in refuses every download
        // The installer goes in the folder the client returns it from: UpdatesFolder under the
        // store folder, with the file name from DownloadUrl.
        string dir = Path.Combine(_dir, StringTable.UpdatesFolder());
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "setup.exe");
        File.WriteAllText(path, "installer");
        string hash = Dpapi.GeneralHelpers.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("installer")));   // the client's hex form
        double reported = 0;
        // The hash is given upper-case, while the digest returned must equal the client's own hex
        // form, so the comparison ignores case.
        var info = new UpdateCheckResponse { DownloadUrl = "updates/setup.exe", Sha256 = hash.ToUpperInvariant() };
        var (found, digest) = await client.DownloadUpdateAsync(info, new SyncProgress(v => reported = v));
        Assert.Equal(path, found);
        Assert.Equal(hash, digest);
        // A file that is reused reports a progress of 1.0.
        Assert.Equal(1.0, reported);

        // A hash that differs from the file's returns no path and leaves the file on disk; the
        // refusing server refuses the download as well.
        info.Sha256 = new string('0', 64);
        Assert.Null((await client.DownloadUpdateAsync(info, null)).Path);
        Assert.True(File.Exists(path));
    }

    /// <summary>
    /// Calls the callback on the reporting thread; Progress&lt;T&gt; would post it through a
    /// synchronization context, and it could run after the assert.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    [Fact]
    public void LicenseStatus_admin_needs_a_live_session()
    {
        // CanUse with the GetText21 role: refused with the default state and with 会话失效, allowed
        // with 会员到期; without a role, OfflineGrace is allowed and OfflineExpired is not.
        var admin = StringTable.GetText21();
        Assert.False(new LicenseStatus { Role = admin }.CanUse);
        Assert.False(new LicenseStatus { Role = admin, State = LicenseState.会话失效 }.CanUse);
        Assert.True(new LicenseStatus { Role = admin, State = LicenseState.会员到期 }.CanUse);
        Assert.True(new LicenseStatus { State = LicenseState.OfflineGrace }.CanUse);
        Assert.False(new LicenseStatus { State = LicenseState.OfflineExpired }.CanUse);
    }

    [Fact]
    public void ResponseVerifier_refuses_missing_key_bad_signature_and_malformed_payload()
    {
        string nonce = ResponseVerifier.NewNonce();
        // With no key, even a call with three fields fails with the no-key error.
        using (var keyless = new ResponseVerifier(null))
            Assert.Equal(StringTable.GetText172(), keyless.Verify("a|b|c", "AAAA", nonce, DateTime.UtcNow, TimeSpan.FromMinutes(10)).Error);

        // a throw-away key made here for the test only; the product holds none
        using var rsa = RSA.Create(2048);
        using var verifier = new ResponseVerifier(Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()));
        // Signs with SHA-256 and PKCS#1 v1.5 padding, the same scheme the verifier must accept for
        // the later cases to reach their checks.
        string Sign(string payload) => Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var now = DateTime.UtcNow;
        // Four '|'-separated fields: the round-trip timestamp, r1, the nonce and true.
        string good = now.ToString("o") + "|r1|" + nonce + "|true";

        // Each case breaks one condition and expects its own error: a signature that is not
        // base64, a signature over another payload, a payload of only two fields, and a nonce that
        // differs from the expected one.
        Assert.Equal(StringTable.GetText174(), verifier.Verify(good, "not base64!", nonce, now, TimeSpan.FromMinutes(10)).Error);
        Assert.Equal(StringTable.GetText175(), verifier.Verify(good + "x", Sign(good), nonce, now, TimeSpan.FromMinutes(10)).Error);
        Assert.Equal(StringTable.GetText176(), verifier.Verify("only|two", Sign("only|two"), nonce, now, TimeSpan.FromMinutes(10)).Error);
        Assert.Equal(StringTable.GetText179(), verifier.Verify(good, Sign(good), "other", now, TimeSpan.FromMinutes(10)).Error);
    }

    /// <summary>A tiny HTTP responder on 127.0.0.1: each route gets its reply, any other has its connection cut.</summary>
    private sealed class Responder : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }

        public Responder(params (string Route, int Code, string Body)[] replies)
        {
            // Port 0 makes the OS pick a free loopback port; the probe reads the port and releases
            // it so HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                // Dispose closes the listener, so GetContextAsync throws and the loop and its task
                // end.
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    // Routes match by path suffix and the first match wins, so a route matches
                    // under any base path.
                    var reply = replies.FirstOrDefault(r => context.Request.Url!.AbsolutePath.EndsWith(r.Route));
                    // FirstOrDefault on a tuple array gives the default tuple, whose Route is
                    // null; aborting means the client sees a broken connection, not an HTTP
                    // status.
                    if (reply.Route == null) { context.Response.Abort(); continue; }
                    context.Response.StatusCode = reply.Code;
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply.Body));
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
