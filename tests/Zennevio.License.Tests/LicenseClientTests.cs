using System.Security.Cryptography;
using System.Text;
using Localization;
using Zennevio.License;
using Zennevio.Stubs.LicenseServer;

namespace Zennevio.License.Tests;

public sealed class ServerFixture : IDisposable
{
    public RefusingLicenseServer Server { get; } = RefusingLicenseServer.Start();
    public void Dispose() => Server.Dispose();
}

/// <summary>
/// LicenseClient against the refusing stand-in on 127.0.0.1. The registry machine id and DPAPI are
/// Windows-only, so the client is built with a given machine id and no test reaches a sealed file.
/// </summary>
public sealed class LicenseClientTests : IClassFixture<ServerFixture>, IDisposable
{
    private readonly ServerFixture _fx;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zlic-" + Guid.NewGuid().ToString("N"));

    public LicenseClientTests(ServerFixture fx) => _fx = fx;

    public void Dispose()
    {
        FeatureGate.Client = null;
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private LicenseClient NewClient(bool requireSignature = true)
    {
        // A client uid from an earlier run; a new one would be formatted with a hidden string (GetText197).
        Directory.CreateDirectory(_dir);
        File.WriteAllText(new TokenStore(_dir, "m").ClientUidPath, new string('a', 32));
        var options = new LicenseOptions { ServerUrl = _fx.Server.BaseUrl, StoreDirectory = _dir, RequireSignature = requireSignature };
        return new LicenseClient(options, "test-machine");
    }

    [Fact]
    public async Task Refused_login_stays_not_logged_in_with_the_servers_reason()
    {
        using var client = NewClient();
        var (ok, message) = await client.LoginAsync("someone", "secret", remember: true);
        Assert.False(ok);
        Assert.Equal("stand-in: login refused", message);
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
        var status = await client.ResumeAsync();
        Assert.Equal(LicenseState.NotLoggedIn, status.State);
        Assert.Same(status, raised);
        Assert.False(status.CanUse);
    }

    [Fact]
    public async Task Update_check_gives_no_usable_update()
    {
        // unsigned reply with a signature required: nothing verified
        using (var strict = NewClient())
            Assert.Null(await strict.CheckUpdateAsync());
        // development mode reads the reply: no version offered
        using var dev = NewClient(requireSignature: false);
        var info = await dev.CheckUpdateAsync();
        Assert.NotNull(info);
        Assert.True(string.IsNullOrEmpty(info!.LatestVersion));
        Assert.False(info.ForceUpdate);
        var (path, error) = await dev.DownloadUpdateAsync(info, null);
        Assert.Null(path);
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public async Task Refused_catalogs_and_admin_calls_fail_without_data()
    {
        using var client = NewClient(requireSignature: false);
        var (ok, message, catalog) = await client.FetchSystemTemplatesAsync();
        Assert.False(ok);
        Assert.Null(catalog);
        Assert.Equal("stand-in: no catalog", message);
        var (mok, _, modules) = await client.FetchSystemModulesAsync();
        Assert.False(mok);
        Assert.Null(modules);
        // without a session nothing is sent
        Assert.False((await client.PublishSystemTemplateAsync("t1", 2, "{}")).Ok);
        Assert.False((await client.PullProfileAsync()).Ok);
    }

    [Fact]
    public async Task Unreachable_server_fails_every_call_without_throwing()
    {
        using var client = NewClient(requireSignature: false);
        client.Options.ServerUrl = "http://127.0.0.1:1/";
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
    public void LicenseStatus_admin_needs_a_live_session()
    {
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
        using (var keyless = new ResponseVerifier(null))
            Assert.Equal(StringTable.GetText172(), keyless.Verify("a|b|c", "AAAA", nonce, DateTime.UtcNow, TimeSpan.FromMinutes(10)).Error);

        // a throw-away key made here for the test only; the product holds none
        using var rsa = RSA.Create(2048);
        using var verifier = new ResponseVerifier(Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()));
        string Sign(string payload) => Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var now = DateTime.UtcNow;
        string good = now.ToString("o") + "|r1|" + nonce + "|true";

        Assert.Equal(StringTable.GetText174(), verifier.Verify(good, "not base64!", nonce, now, TimeSpan.FromMinutes(10)).Error);
        Assert.Equal(StringTable.GetText175(), verifier.Verify(good + "x", Sign(good), nonce, now, TimeSpan.FromMinutes(10)).Error);
        Assert.Equal(StringTable.GetText176(), verifier.Verify("only|two", Sign("only|two"), nonce, now, TimeSpan.FromMinutes(10)).Error);
        Assert.Equal(StringTable.GetText179(), verifier.Verify(good, Sign(good), "other", now, TimeSpan.FromMinutes(10)).Error);
    }
}
