using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dpapi;

namespace Zennevio.License
{
    /// <summary>
    /// 授权客户端：以 HTTP + JSON 与 LicenseOptions.ServerUrl 通信（登录、心跳、更新、系统目录、账号配置）。
    /// JSON uses the web defaults (camelCase, case-insensitive); authenticated calls send the access
    /// token as a Bearer header and refresh it once on 401. Signed replies (heartbeat, update check,
    /// catalogs) are checked with ResponseVerifier when RequireSignature is set; their signed fields,
    /// after "serverTs|responseNonce|clientNonce", are:
    ///   heartbeat: valid|membershipPlan|versionStatus|latestVersion|licenseExpired
    ///   update:    latestVersion|forceUpdate|downloadUrl|sha256|versionStatus
    ///   catalogs:  revision|templatesSha256 (modulesSha256), the hash covering "id\nversion\njson\n" of every item.
    /// An unsigned reply can only take rights away, never grant them.
    /// </summary>
    public sealed class LicenseClient : IDisposable
    {
        public readonly record struct OpResult(bool Ok, string Message);

        private sealed record Reply(HttpStatusCode Code, string Body, string? Failure)
        {
            public bool Reached => Failure == null;
            public bool Success => Failure == null && (int)Code >= 200 && (int)Code < 300;
        }

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        private readonly HttpClient _http = new HttpClient();
        private readonly TokenStore _store;
        private readonly ResponseVerifier _verifier;
        private readonly string _machineId;
        private readonly string _clientUid;
        private readonly object _gate = new object();
        private volatile LicenseStatus _status = new LicenseStatus();
        private volatile SessionData? _session;
        private Timer? _timer;
        private int _beating;
        private bool _disposed;

        public LicenseClient(LicenseOptions options) : this(options, MachineId.Get())
        {
        }

        internal LicenseClient(LicenseOptions options, string machineId)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
            _machineId = machineId;
            _store = new TokenStore(options.StoreDirectory, machineId);
            _clientUid = _store.GetOrCreateClientUid();
            _verifier = new ResponseVerifier(options.ResolvePublicKey());
        }

        public LicenseOptions Options { get; }

        public LicenseStatus Status => _status;

        public bool IsAdmin => _status.IsAdmin;

        /// <summary>Raised after every login, logout, resume and heartbeat, on the calling or a pool thread.</summary>
        public event Action<LicenseStatus>? StatusChanged;

        // ------------------------------------------------------------------ session

        public async Task<(bool Ok, string Message)> LoginAsync(string usernameOrEmail, string password, bool remember, CancellationToken cancellationToken = default)
        {
            string name = (usernameOrEmail ?? string.Empty).Trim();
            bool email = name.Contains('@');
            var request = new LoginRequest
            {
                Username = email ? string.Empty : name,
                Email = email ? name : string.Empty,
                Password = password ?? string.Empty,
                ClientUid = _clientUid,
                MachineName = Environment.MachineName,
                DeviceFingerprint = _machineId
            };
            var r = await SendAsync(HttpMethod.Post, "api/auth/login", request, false, cancellationToken).ConfigureAwait(false);
            var login = r.Success ? Read<LoginResponse>(r.Body) : null;
            if (login == null || !login.Success)
                return (false, login != null && !string.IsNullOrEmpty(login.Error) ? login.Error : ErrorText(r, "登录失败"));

            var session = new SessionData
            {
                ServerAuthority = Authority(),
                Username = name,
                AccessToken = login.AccessToken,
                RefreshToken = login.RefreshToken,
                SessionId = login.SessionId,
                ClientUid = _clientUid,
                Role = login.Role,
                MembershipPlan = login.MembershipPlan,
                MembershipExpiresAt = login.MembershipExpiresAt,
                LastVerifiedUtc = null
            };
            _session = session;
            _store.Save(session);
            if (remember) _store.SaveCredentials(name, password);
            else _store.DeleteCredentials();

            // The login reply is not signed: the state comes from the first (verified) heartbeat.
            var status = await HeartbeatOnceAsync(cancellationToken).ConfigureAwait(false);
            StartHeartbeat();
            string done = login.SessionReplaced ? "登录成功，已顶替其他设备上的会话。" : "登录成功。";
            return (true, done + status.Message);
        }

        public SavedCredentials? LoadSavedCredentials() => _store.LoadCredentials();

        public async Task<LicenseStatus> ResumeAsync()
        {
            var saved = _store.Load();
            // A session saved for another server is not reused.
            if (saved == null || !string.Equals(saved.ServerAuthority, Authority(), StringComparison.OrdinalIgnoreCase))
            {
                if (saved != null) _store.Delete();
                return SetStatus(new LicenseStatus());
            }
            _session = saved;
            return await HeartbeatOnceAsync(CancellationToken.None).ConfigureAwait(false);
        }

        public void StartHeartbeat()
        {
            lock (_gate)
            {
                if (_timer != null || _disposed) return;
                _timer = new Timer(_ => _ = BeatAsync(), null, Options.HeartbeatInterval, Options.HeartbeatInterval);
            }
        }

        /// <summary>Checked on every command once the status allows use.</summary>
        public bool IsUsableNow(out string reason)
        {
            var st = _status;
            var now = DateTime.UtcNow;
            if (st.State == LicenseState.离线宽限 && (st.LastVerifiedUtc is not { } last || now - last > Options.OfflineGrace))
            {
                reason = "离线宽限已结束，请检查网络连接后重试。";
                return false;
            }
            if (!st.IsAdmin && st.MembershipExpiresAt is { } expires && expires.ToUniversalTime() < now)
            {
                reason = "会员已到期，请续费后继续使用。";
                return false;
            }
            reason = string.Empty;
            return true;
        }

        public async Task LogoutAsync()
        {
            try
            {
                if (_session != null)
                    await SendAsync(HttpMethod.Post, "api/auth/logout", new EmptyRequest(), true, CancellationToken.None, retried: true).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // best effort: the local session goes either way
            }
            DropSession();
            SetStatus(new LicenseStatus());
        }

        private async Task BeatAsync()
        {
            if (Interlocked.Exchange(ref _beating, 1) == 1) return;
            try { await HeartbeatOnceAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { Trace.WriteLine(ex); }
            finally { Volatile.Write(ref _beating, 0); }
        }

        private async Task<LicenseStatus> HeartbeatOnceAsync(CancellationToken cancellationToken)
        {
            var s = _session;
            if (s == null) return SetStatus(new LicenseStatus());
            string nonce = ResponseVerifier.NewNonce();
            var r = await SendAsync(HttpMethod.Post, "api/license/heartbeat", new HeartbeatRequest { ClientNonce = nonce }, true, cancellationToken).ConfigureAwait(false);
            var hb = r.Reached ? Read<HeartbeatResponse>(r.Body) : null;
            if (hb == null) return SetStatus(Offline(s, ErrorText(r, "授权服务器无响应")));

            if (!hb.Valid)
            {
                string message = !string.IsNullOrEmpty(hb.Error) ? hb.Error : ErrorText(r, "授权校验未通过");
                LicenseState state = hb.LicenseExpired ? LicenseState.会员到期
                    : string.Equals(hb.VersionStatus, "disabled", StringComparison.OrdinalIgnoreCase) ? LicenseState.版本停用
                    : hb.ErrorCode == 403 ? LicenseState.账号停用
                    : LicenseState.会话失效;
                if (state == LicenseState.会话失效 || state == LicenseState.账号停用) DropSession();
                return SetStatus(StatusFor(s, state, message, hb));
            }

            if (Options.RequireSignature)
            {
                var v = _verifier.Verify(hb.SignedPayload, hb.Signature, nonce, DateTime.UtcNow, Options.MaxClockSkew,
                    "true", hb.MembershipPlan ?? string.Empty, hb.VersionStatus ?? string.Empty,
                    hb.LatestVersion ?? string.Empty, hb.LicenseExpired ? "true" : "false");
                if (!v.Ok) return SetStatus(Offline(s, v.Error));
            }
            s.MembershipPlan = hb.MembershipPlan;
            s.MembershipExpiresAt = hb.MembershipExpiresAt;
            s.LastVerifiedUtc = DateTime.UtcNow;
            _store.Save(s);
            return hb.LicenseExpired
                ? SetStatus(StatusFor(s, LicenseState.会员到期, "会员已到期。", hb))
                : SetStatus(StatusFor(s, LicenseState.正常, "授权有效。", hb));
        }

        /// <summary>Grace runs from the last verified heartbeat; with none, the client is offline at once.</summary>
        private LicenseStatus Offline(SessionData s, string message)
        {
            bool grace = s.LastVerifiedUtc is { } last && DateTime.UtcNow - last <= Options.OfflineGrace;
            return StatusFor(s, grace ? LicenseState.离线宽限 : LicenseState.网络断开, message, null);
        }

        private LicenseStatus StatusFor(SessionData s, LicenseState state, string message, HeartbeatResponse? hb) => new LicenseStatus
        {
            State = state,
            Username = s.Username ?? string.Empty,
            Role = s.Role ?? string.Empty,
            MembershipPlan = s.MembershipPlan ?? string.Empty,
            MembershipExpiresAt = s.MembershipExpiresAt,
            LastVerifiedUtc = s.LastVerifiedUtc,
            Message = message,
            VersionStatus = hb?.VersionStatus ?? _status.VersionStatus,
            LatestVersion = hb?.LatestVersion ?? _status.LatestVersion
        };

        private LicenseStatus SetStatus(LicenseStatus status)
        {
            _status = status;
            StatusChanged?.Invoke(status);
            return status;
        }

        private void DropSession()
        {
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
            }
            _session = null;
            _store.Delete();
        }

        private async Task<bool> RefreshTokensAsync(CancellationToken cancellationToken)
        {
            var s = _session;
            if (s == null || string.IsNullOrEmpty(s.RefreshToken)) return false;
            var r = await SendAsync(HttpMethod.Post, "api/auth/refresh",
                new RefreshRequest { RefreshToken = s.RefreshToken, ClientUid = _clientUid, SessionId = s.SessionId },
                false, cancellationToken).ConfigureAwait(false);
            var tokens = r.Success ? Read<RefreshResponse>(r.Body) : null;
            if (tokens == null || string.IsNullOrEmpty(tokens.AccessToken)) return false;
            s.AccessToken = tokens.AccessToken;
            if (!string.IsNullOrEmpty(tokens.RefreshToken)) s.RefreshToken = tokens.RefreshToken;
            _store.Save(s);
            return true;
        }

        // ------------------------------------------------------------------ update

        /// <summary>Null when the server cannot be reached or its reply is not verified; an empty LatestVersion means no update.</summary>
        public async Task<UpdateCheckResponse?> CheckUpdateAsync(CancellationToken cancellationToken = default)
        {
            string nonce = ResponseVerifier.NewNonce();
            var request = new UpdateCheckRequest { Version = Options.ClientVersion, BuildHash = Options.BuildHash, ClientNonce = nonce };
            var r = await SendAsync(HttpMethod.Post, "api/update/check", request, false, cancellationToken).ConfigureAwait(false);
            var info = r.Success ? Read<UpdateCheckResponse>(r.Body) : null;
            if (info == null) return null;
            if (Options.RequireSignature && !_verifier.Verify(info.SignedPayload, info.Signature, nonce, DateTime.UtcNow, Options.MaxClockSkew,
                    info.LatestVersion ?? string.Empty, info.ForceUpdate ? "true" : "false", info.DownloadUrl ?? string.Empty,
                    info.Sha256 ?? string.Empty, info.VersionStatus ?? string.Empty).Ok)
                return null;
            return info;
        }

        /// <summary>
        /// Downloads the installer into StoreDirectory\updates and checks its SHA-256. A file already there
        /// with the right hash is reused. Progress is a fraction 0..1. Returns (path, hash) or (null, error).
        /// </summary>
        public async Task<(string? Path, string Message)> DownloadUpdateAsync(UpdateCheckResponse info, IProgress<double>? progress, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(info.DownloadUrl) || string.IsNullOrWhiteSpace(info.Sha256))
                return (null, "服务器未提供安装包地址或校验值。");
            try
            {
                var url = new Uri(new Uri(Options.ServerUrl.TrimEnd('/') + "/"), info.DownloadUrl);
                string name = Path.GetFileName(url.AbsolutePath);
                if (name.Length == 0) name = "setup-" + info.LatestVersion + ".exe";
                string dir = Path.Combine(Options.StoreDirectory, "updates");
                string path = Path.Combine(dir, name);
                if (File.Exists(path) && string.Equals(HashOf(path), info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    progress?.Report(1.0);
                    return (path, HashOf(path));
                }
                Directory.CreateDirectory(dir);
                using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return (null, $"下载安装包失败（HTTP {(int)response.StatusCode}）。");
                long? total = response.Content.Headers.ContentLength;
                string tmp = path + ".part";
                using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                using (var target = File.Create(tmp))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int n;
                    while ((n = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, n), cancellationToken).ConfigureAwait(false);
                        done += n;
                        if (total > 0) progress?.Report((double)done / total.Value);
                    }
                }
                string digest = HashOf(tmp);
                if (!string.Equals(digest, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(tmp);
                    return (null, "安装包校验失败，已删除下载的文件。");
                }
                GeneralHelpers.MoveFile(tmp, path);
                progress?.Report(1.0);
                return (path, digest);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex) { return (null, "下载安装包失败：" + ex.Message); }
        }

        public static bool LaunchInstaller(string installerPath, out string message)
        {
            try
            {
                Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
                message = "安装程序已启动";
                return true;
            }
            catch (Exception ex)
            {
                message = "无法启动安装程序：" + ex.Message;
                return false;
            }
        }

        private static string HashOf(string path)
        {
            using var stream = File.OpenRead(path);
            return GeneralHelpers.ToHexString(GeneralHelpers.ComputeSha256(stream));
        }

        // ------------------------------------------------------------------ catalogs and profile

        public async Task<(bool Ok, string Message, SystemTemplateCatalogResponse? Catalog)> FetchSystemTemplatesAsync(CancellationToken cancellationToken = default)
        {
            string nonce = ResponseVerifier.NewNonce();
            var r = await SendAsync(HttpMethod.Get, "api/catalog/templates?clientNonce=" + nonce, null, false, cancellationToken).ConfigureAwait(false);
            var cat = r.Success ? Read<SystemTemplateCatalogResponse>(r.Body) : null;
            if (cat == null) return (false, ErrorText(r, "获取系统模板失败"), null);
            string? error = VerifyCatalog(cat.SignedPayload, cat.Signature, nonce, cat.Revision, cat.TemplatesSha256,
                cat.Templates.Select(t => (t.Id, t.Version, t.Json)));
            if (error != null) return (false, error, null);
            return (true, $"系统模板 {cat.Templates.Count} 个，目录版本 {cat.Revision}。", cat);
        }

        public async Task<(bool Ok, string Message, SystemModuleCatalogResponse? Catalog)> FetchSystemModulesAsync(CancellationToken cancellationToken = default)
        {
            string nonce = ResponseVerifier.NewNonce();
            var r = await SendAsync(HttpMethod.Get, "api/catalog/modules?clientNonce=" + nonce, null, false, cancellationToken).ConfigureAwait(false);
            var cat = r.Success ? Read<SystemModuleCatalogResponse>(r.Body) : null;
            if (cat == null) return (false, ErrorText(r, "获取系统模块失败"), null);
            string? error = VerifyCatalog(cat.SignedPayload, cat.Signature, nonce, cat.Revision, cat.ModulesSha256,
                cat.Modules.Select(m => (m.Id, m.Version, m.Json)));
            if (error != null) return (false, error, null);
            return (true, $"系统模块 {cat.Modules.Count} 个，目录版本 {cat.Revision}。", cat);
        }

        public Task<OpResult> PublishSystemTemplateAsync(string id, int version, string json) =>
            OpAsync(HttpMethod.Put, "api/catalog/templates/" + Uri.EscapeDataString(id), new TemplatePublishRequest { Version = version, Json = json });

        public Task<OpResult> PublishSystemModuleAsync(string id, int version, string json) =>
            OpAsync(HttpMethod.Put, "api/catalog/modules/" + Uri.EscapeDataString(id), new ModulePublishRequest { Version = version, Json = json });

        public Task<OpResult> DeleteSystemModuleAsync(string id) =>
            OpAsync(HttpMethod.Delete, "api/catalog/modules/" + Uri.EscapeDataString(id), null);

        public async Task<(bool Ok, string Message, UserProfileSnapshot? Profile)> PullProfileAsync(CancellationToken cancellationToken = default)
        {
            if (_session == null) return (false, "未登录。", null);
            var r = await SendAsync(HttpMethod.Get, "api/profile", null, true, cancellationToken).ConfigureAwait(false);
            var profile = r.Success ? Read<UserProfileSnapshot>(r.Body) : null;
            return profile == null ? (false, ErrorText(r, "获取账号配置失败"), null) : (true, $"账号配置版本 {profile.Revision}。", profile);
        }

        public async Task<(bool Ok, string Message, UserProfileSaveResponse? Result)> PushProfileAsync(UserProfileUploadRequest request, CancellationToken cancellationToken = default)
        {
            if (_session == null) return (false, "未登录。", null);
            var r = await SendAsync(HttpMethod.Put, "api/profile", request, true, cancellationToken).ConfigureAwait(false);
            var saved = r.Reached ? Read<UserProfileSaveResponse>(r.Body) : null;
            return r.Success && saved is { Success: true }
                ? (true, $"账号配置已上传，版本 {saved.Revision}。", saved)
                : (false, ErrorText(r, "上传账号配置失败"), saved);
        }

        private async Task<OpResult> OpAsync(HttpMethod method, string path, object? body)
        {
            if (_session == null) return new OpResult(false, "未登录。");
            var r = await SendAsync(method, path, body, true, CancellationToken.None).ConfigureAwait(false);
            return r.Success ? new OpResult(true, "已完成。") : new OpResult(false, ErrorText(r, "服务器拒绝了请求"));
        }

        private string? VerifyCatalog(string payload, string signature, string nonce, long revision, string sha256,
                                      IEnumerable<(string Id, int Version, string Json)> items)
        {
            if (!Options.RequireSignature) return null;
            var v = _verifier.Verify(payload, signature, nonce, DateTime.UtcNow, Options.MaxClockSkew,
                revision.ToString(CultureInfo.InvariantCulture), sha256 ?? string.Empty);
            if (!v.Ok) return v.Error;
            string text = string.Concat(items.Select(i => i.Id + "\n" + i.Version.ToString(CultureInfo.InvariantCulture) + "\n" + i.Json + "\n"));
            string actual = GeneralHelpers.ToHexString(GeneralHelpers.ComputeSha256(Encoding.UTF8.GetBytes(text)));
            return string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase) ? null : "目录内容与签名不符。";
        }

        // ------------------------------------------------------------------ transport

        private string Authority() =>
            Uri.TryCreate(Options.ServerUrl, UriKind.Absolute, out var uri) ? uri.Authority : Options.ServerUrl;

        /// <summary>An unreachable server (or a bad ServerUrl) gives a Reply with Failure set; only the caller's cancellation throws.</summary>
        private async Task<Reply> SendAsync(HttpMethod method, string path, object? body, bool auth, CancellationToken cancellationToken, bool retried = false)
        {
            Reply reply;
            try
            {
                using var request = new HttpRequestMessage(method, new Uri(new Uri(Options.ServerUrl.TrimEnd('/') + "/"), path));
                if (body != null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
                if (auth && _session?.AccessToken is { Length: > 0 } token)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                reply = new Reply(response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), null);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex) { return new Reply(0, string.Empty, ex.Message); }

            if (auth && !retried && reply.Code == HttpStatusCode.Unauthorized && await RefreshTokensAsync(cancellationToken).ConfigureAwait(false))
                return await SendAsync(method, path, body, auth, cancellationToken, retried: true).ConfigureAwait(false);
            return reply;
        }

        private static T? Read<T>(string body) where T : class
        {
            try { return JsonSerializer.Deserialize<T>(body, Json); }
            catch (JsonException) { return null; }
        }

        /// <summary>The server's own "error" text where it sent one.</summary>
        private static string ErrorText(Reply r, string what)
        {
            if (r.Failure != null) return "无法连接授权服务器：" + r.Failure;
            try
            {
                using var doc = JsonDocument.Parse(r.Body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("error", out var e)
                    && e.ValueKind == JsonValueKind.String && e.GetString() is { Length: > 0 } text)
                    return text;
            }
            catch (JsonException) { }
            return $"{what}（HTTP {(int)r.Code}）。";
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _disposed = true;
                _timer?.Dispose();
                _timer = null;
            }
            _http.Dispose();
            _verifier.Dispose();
        }
    }
}
