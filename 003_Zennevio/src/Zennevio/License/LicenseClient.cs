/*
 * Talks to the license server for login, session upkeep, updates, shared catalogs and user
 * profiles. Every request goes through SendAsync, which turns transport failures into a Reply and
 * retries once after a token refresh on 401. Read parses bodies, and ErrorText builds messages.
 * _session holds the current tokens, which TokenStore saves after each change. _status holds the
 * last result; SetStatus replaces it whole and raises StatusChanged. LoginAsync or ResumeAsync
 * must set a session first, and StartHeartbeat then repeats the heartbeat on a timer.
 */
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
using Localization;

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
        /// <summary>
        /// The outcome of a publish or delete: an Ok flag and a message for the user.
        /// </summary>
        public readonly record struct OpResult(bool Ok, string Message);

        /// <summary>
        /// Failure holds the exception text when no response arrived, with Code 0 and an empty
        /// body. Reached means a response came back with any status, while Success also needs a 2xx
        /// code, so a 404 is Reached but not Success.
        /// </summary>
        private sealed record Reply(HttpStatusCode Code, string Body, string? Failure)
        {
            public bool Reached => Failure == null;
            public bool Success => Failure == null && (int)Code >= 200 && (int)Code < 300;
        }

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// One client serves every request and download, and it is disposed only in Dispose. No
        /// timeout is set here, so the HttpClient default applies.
        /// </summary>
        private readonly HttpClient _http = new HttpClient();
        private readonly TokenStore _store;
        private readonly ResponseVerifier _verifier;
        private readonly string _machineId;
        private readonly string _clientUid;
        /// <summary>
        /// Guards only _timer and _disposed; changes to the session and the status are not locked.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Read without a lock by Status, IsAdmin and IsUsableNow. It is always replaced with a new
        /// object and never changed in place.
        /// </summary>
        private volatile LicenseStatus _status = new LicenseStatus();
        /// <summary>
        /// Replaced on login, resume and drop. Heartbeat and refresh, however, change fields of the
        /// current object in place.
        /// </summary>
        private volatile SessionData? _session;
        private Timer? _timer;
        /// <summary>
        /// Holds 1 while a timer heartbeat runs and 0 otherwise, set and cleared with Interlocked
        /// and Volatile.
        /// </summary>
        private int _beating;
        /// <summary>
        /// Once this is set, StartHeartbeat creates no new timer.
        /// </summary>
        private bool _disposed;

        public LicenseClient(LicenseOptions options) : this(options, MachineId.Get())
        {
        }

        /// <summary>
        /// The token store needs the machine id and must exist before the client uid is read from
        /// it. Null options throw before any of this runs.
        /// </summary>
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
            // A null name becomes empty and surrounding spaces are trimmed. A name containing '@'
            // is sent as Email with an empty Username; any other name is sent as Username with an
            // empty Email.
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
            // Sent without a bearer token, so a 401 triggers no refresh retry.
            var r = await SendAsync(HttpMethod.Post, "api/auth/login", request, false, cancellationToken).ConfigureAwait(false);
            var login = r.Success ? Read<LoginResponse>(r.Body) : null;
            // login is null for a non-2xx reply or a body that is not JSON. The server's own Error
            // text is preferred over ErrorText.
            if (login == null || !login.Success)
                return (false, login != null && !string.IsNullOrEmpty(login.Error) ? login.Error : ErrorText(r, StringTable.LoginFailed()));

            // ServerAuthority lets ResumeAsync reject a session saved for another server.
            // LastVerifiedUtc starts null, so there is no offline grace until a heartbeat is
            // verified.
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
            // Set before the heartbeat below, which reads _session. Without it, that heartbeat
            // would report an empty status.
            _session = session;
            _store.Save(session);
            // Without remember, credentials saved by an earlier login are removed.
            if (remember) _store.SaveCredentials(name, password);
            else _store.DeleteCredentials();

            // The login reply is not signed: the state comes from the first (verified) heartbeat.
            var status = await HeartbeatOnceAsync(cancellationToken).ConfigureAwait(false);
            // Login reports success even when this heartbeat found the license invalid, and that
            // heartbeat's message is appended to the result.
            StartHeartbeat();
            string done = login.SessionReplaced ? StringTable.LoginDoneSessionReplaced() : StringTable.LoginDone();
            return (true, done + status.Message);
        }

        public SavedCredentials? LoadSavedCredentials() => _store.LoadCredentials();

        public Task<LicenseStatus> ResumeAsync() => ResumeAsync(_store.Load());

        /// <summary>Resumes the given saved session (tests give one: the sealed store is Windows-only).</summary>
        internal async Task<LicenseStatus> ResumeAsync(SessionData? saved)
        {
            // A session saved for another server is not reused.
            if (saved == null || !string.Equals(saved.ServerAuthority, Authority(), StringComparison.OrdinalIgnoreCase))
            {
                // A null saved session leaves the store untouched, while one from another server
                // is deleted. Both cases give an empty status and raise StatusChanged.
                if (saved != null) _store.Delete();
                return SetStatus(new LicenseStatus());
            }
            _session = saved;
            // Only one heartbeat runs here. ResumeAsync does not start the timer, so callers must
            // call StartHeartbeat for periodic checks.
            return await HeartbeatOnceAsync(CancellationToken.None).ConfigureAwait(false);
        }

        public void StartHeartbeat()
        {
            lock (_gate)
            {
                // Repeated calls keep the one timer, and after Dispose none is created.
                if (_timer != null || _disposed) return;
                // The first tick comes one interval after starting, not at once. The callback
                // discards BeatAsync's task, so BeatAsync has to catch its own errors.
                _timer = new Timer(_ => _ = BeatAsync(), null, Options.HeartbeatInterval, Options.HeartbeatInterval);
            }
        }

        /// <summary>Checked on every command once the status allows use.</summary>
        public bool IsUsableNow(out string reason)
        {
            // _status is read once so both checks see the same status, even if a heartbeat
            // replaces it meanwhile.
            var st = _status;
            var now = DateTime.UtcNow;
            // Only the 离线宽限 state is checked against the clock here. For example, with an
            // OfflineGrace of 72 hours and a last verification 80 hours ago, InGrace is false and
            // use stops before the next heartbeat.
            if (st.State == LicenseState.离线宽限 && !InGrace(st.LastVerifiedUtc))
            {
                reason = StringTable.OfflineGraceOver();
                return false;
            }
            // Admins skip the expiry check, and a null expiry never blocks. The date is converted
            // to UTC before it is compared with the current UTC time.
            if (!st.IsAdmin && st.MembershipExpiresAt is { } expires && expires.ToUniversalTime() < now)
            {
                reason = StringTable.MembershipExpiredRenew();
                return false;
            }
            reason = string.Empty;
            return true;
        }

        public async Task LogoutAsync()
        {
            try
            {
                // retried: true stops a 401 from triggering a token refresh during logout.
                if (_session != null)
                    await SendAsync(HttpMethod.Post, "api/auth/logout", new EmptyRequest(), true, CancellationToken.None, retried: true).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // best effort: the local session goes either way
            }
            // The local session is dropped and an empty status published whether or not the server
            // answered.
            DropSession();
            SetStatus(new LicenseStatus());
        }

        private async Task BeatAsync()
        {
            // Exchange returns the old flag, so a tick that finds 1 returns at once instead of
            // running a second heartbeat beside the first.
            if (Interlocked.Exchange(ref _beating, 1) == 1) return;
            // Errors are traced here, including those thrown by StatusChanged handlers, because
            // nothing awaits the timer's task.
            try { await HeartbeatOnceAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { Trace.WriteLine(ex); }
            finally { Volatile.Write(ref _beating, 0); }
        }

        private async Task<LicenseStatus> HeartbeatOnceAsync(CancellationToken cancellationToken)
        {
            // Works on a snapshot, so a logout during the request does not null it midway. With no
            // session, the status is emptied.
            var s = _session;
            if (s == null) return SetStatus(new LicenseStatus());
            // Each heartbeat gets a fresh nonce. Verify checks it, so a signed reply to a
            // different request fails.
            string nonce = ResponseVerifier.NewNonce();
            var r = await SendAsync(HttpMethod.Post, "api/license/heartbeat", new HeartbeatRequest { ClientNonce = nonce }, true, cancellationToken).ConfigureAwait(false);
            // Only a 2xx, 401 or 403 is the server's answer; anything else (e.g. a 503 from a proxy) is none.
            bool answer = r.Success || r.Code is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
            // A 401 here comes after SendAsync's refresh attempt. Bodies of 401 and 403 replies
            // are parsed like a 2xx, and an unparsable body counts as no answer.
            var hb = answer ? Read<HeartbeatResponse>(r.Body) : null;
            // No usable answer gives the offline status: grace if the last verification is recent,
            // disconnected otherwise.
            if (hb == null) return SetStatus(Offline(s, ErrorText(r, StringTable.ServerNoAnswer())));

            // An invalid reply is used without a signature check. The state is chosen in this
            // order: expired, version disabled, error code 403, and otherwise session invalid. For
            // example, LicenseExpired false with VersionStatus "versionstatusdisabled" gives 版本停用.
            if (!hb.Valid)
            {
                string message = !string.IsNullOrEmpty(hb.Error) ? hb.Error : ErrorText(r, StringTable.LicenseCheckFailed());
                LicenseState state = hb.LicenseExpired ? LicenseState.会员到期
                    : string.Equals(hb.VersionStatus, StringTable.VersionStatusDisabled(), StringComparison.OrdinalIgnoreCase) ? LicenseState.版本停用
                    : hb.ErrorCode == 403 ? LicenseState.账号停用
                    : LicenseState.会话失效;
                // Only 会话失效 and 账号停用 end the session and its timer. The expired and
                // disabled-version states keep the session for later heartbeats.
                if (state == LicenseState.会话失效 || state == LicenseState.账号停用) DropSession();
                // verified: false replaces the role with the GetText5 text.
                return SetStatus(StatusFor(s, state, message, hb, verified: false));
            }

            if (Options.RequireSignature)
            {
                // The signed values follow the heartbeat field order. Valid is passed as the
                // literal "true" because only valid replies reach this point.
                var v = _verifier.Verify(hb.SignedPayload, hb.Signature, nonce, DateTime.UtcNow, Options.MaxClockSkew,
                    "true", hb.MembershipPlan ?? string.Empty, hb.VersionStatus ?? string.Empty,
                    hb.LatestVersion ?? string.Empty, hb.LicenseExpired ? "true" : "false");
                // A reply that fails verification is treated like no answer, so the session stays
                // and the grace rules apply.
                if (!v.Ok) return SetStatus(Offline(s, v.Error));
            }
            // The session is updated and saved only after the reply is accepted, and
            // LastVerifiedUtc restarts the offline grace window.
            s.MembershipPlan = hb.MembershipPlan;
            s.MembershipExpiresAt = hb.MembershipExpiresAt;
            s.LastVerifiedUtc = DateTime.UtcNow;
            _store.Save(s);
            // A verified expired membership keeps the role, unlike the unverified invalid branch
            // above.
            return hb.LicenseExpired
                ? SetStatus(StatusFor(s, LicenseState.会员到期, StringTable.MembershipExpired(), hb, verified: true))
                : SetStatus(StatusFor(s, LicenseState.正常, StringTable.LicenseValid(), hb, verified: true));
        }

        /// <summary>Grace runs from the last verified heartbeat; with none, the client is offline at once.</summary>
        private LicenseStatus Offline(SessionData s, string message)
        {
            // The grace flag also serves as verified, so the role is kept during grace and
            // replaced once grace runs out.
            bool grace = InGrace(s.LastVerifiedUtc);
            return StatusFor(s, grace ? LicenseState.离线宽限 : LicenseState.网络断开, message, null, grace);
        }

        /// <summary>0 &lt;= now - last verified &lt;= OfflineGrace: a last-verified time in the future (a clock set back) is refused.</summary>
        private bool InGrace(DateTime? last) =>
            DateTime.UtcNow - last is { } age && age >= TimeSpan.Zero && age <= Options.OfflineGrace;

        /// <summary>The role (and so admin rights) counts only in a state that a verified reply backs.</summary>
        private LicenseStatus StatusFor(SessionData s, LicenseState state, string message, HeartbeatResponse? hb, bool verified) => new LicenseStatus
        {
            State = state,
            Username = s.Username ?? string.Empty,
            Role = verified ? s.Role ?? string.Empty : StringTable.GetText5(),
            MembershipPlan = s.MembershipPlan ?? string.Empty,
            MembershipExpiresAt = s.MembershipExpiresAt,
            LastVerifiedUtc = s.LastVerifiedUtc,
            Message = message,
            VersionStatus = hb?.VersionStatus ?? _status.VersionStatus,
            LatestVersion = hb?.LatestVersion ?? _status.LatestVersion
        };

        private LicenseStatus SetStatus(LicenseStatus status)
        {
            // The event runs synchronously on the current thread after _status is set. An
            // exception from a handler reaches the caller with the new status already in place.
            _status = status;
            StatusChanged?.Invoke(status);
            return status;
        }

        private void DropSession()
        {
            lock (_gate)
            {
                // The timer is stopped under the same lock StartHeartbeat takes, so the two cannot
                // interleave. The session and the store are cleared afterwards.
                _timer?.Dispose();
                _timer = null;
            }
            _session = null;
            _store.Delete();
        }

        private async Task<bool> RefreshTokensAsync(CancellationToken cancellationToken)
        {
            var s = _session;
            // With no session or no refresh token, the caller's 401 reply is returned as it is.
            if (s == null || string.IsNullOrEmpty(s.RefreshToken)) return false;
            // Sent unauthenticated, so a 401 here cannot trigger another refresh.
            var r = await SendAsync(HttpMethod.Post, "api/auth/refresh",
                new RefreshRequest { RefreshToken = s.RefreshToken, ClientUid = _clientUid, SessionId = s.SessionId },
                false, cancellationToken).ConfigureAwait(false);
            var tokens = r.Success ? Read<RefreshResponse>(r.Body) : null;
            if (tokens == null || string.IsNullOrEmpty(tokens.AccessToken)) return false;
            s.AccessToken = tokens.AccessToken;
            // The old refresh token is kept when the server returns none, and the updated session
            // is saved before the retry.
            if (!string.IsNullOrEmpty(tokens.RefreshToken)) s.RefreshToken = tokens.RefreshToken;
            _store.Save(s);
            return true;
        }

        // ------------------------------------------------------------------ update

        /// <summary>Null when the server cannot be reached or its reply is not verified; an empty LatestVersion means no update.</summary>
        public async Task<UpdateCheckResponse?> CheckUpdateAsync(CancellationToken cancellationToken = default)
        {
            // Update checks need no session, and the nonce ties the signed reply to this request.
            string nonce = ResponseVerifier.NewNonce();
            var request = new UpdateCheckRequest { Version = Options.ClientVersion, BuildHash = Options.BuildHash, ClientNonce = nonce };
            var r = await SendAsync(HttpMethod.Post, "api/update/check", request, false, cancellationToken).ConfigureAwait(false);
            var info = r.Success ? Read<UpdateCheckResponse>(r.Body) : null;
            if (info == null) return null;
            // The signed fields must match in the update field order. A failed check returns null
            // just as an unreachable server does, so callers cannot tell the two apart.
            if (Options.RequireSignature && !_verifier.Verify(info.SignedPayload, info.Signature, nonce, DateTime.UtcNow, Options.MaxClockSkew,
                    info.LatestVersion ?? string.Empty, info.ForceUpdate ? "true" : "false", info.DownloadUrl ?? string.Empty,
                    info.Sha256 ?? string.Empty, info.VersionStatus ?? string.Empty).Ok)
                return null;
            return info;
        }

        /// <summary>
        /// Downloads the installer into the updates folder of StoreDirectory and checks its SHA-256.
        /// An installer already there with the expected SHA-256 is used again without a request.
        /// Progress is a fraction 0..1. Returns (path, hash) or (null, error).
        /// </summary>
        public async Task<(string? Path, string Message)> DownloadUpdateAsync(UpdateCheckResponse info, IProgress<double>? progress, CancellationToken cancellationToken = default)
        {
            // Both a download URL and a hash are required before any file work starts.
            if (string.IsNullOrWhiteSpace(info.DownloadUrl) || string.IsNullOrWhiteSpace(info.Sha256))
                return (null, StringTable.InstallerInfoMissing());
            try
            {
                // The added trailing slash keeps the last ServerUrl segment. A ServerUrl ending in
                // "/lic" with DownloadUrl "files/a.exe" resolves to a path ending in
                // "/lic/files/a.exe". An absolute DownloadUrl replaces the base entirely.
                var url = new Uri(new Uri(Options.ServerUrl.TrimEnd('/') + "/"), info.DownloadUrl);
                string name = Path.GetFileName(url.AbsolutePath);
                // A URL path ending in '/' yields an empty name, so the InstallerFileName format
                // is used instead.
                if (name.Length == 0) name = string.Format(StringTable.InstallerFileName(), info.LatestVersion);
                string dir = Path.Combine(Options.StoreDirectory, StringTable.UpdatesFolder());
                string path = Path.Combine(dir, name);
                // A file already there with the expected hash is reused without a request. The
                // expected hash is trimmed and compared without regard to case.
                if (File.Exists(path) && HashOf(path) is var had && string.Equals(had, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    progress?.Report(1.0);
                    return (path, had);
                }
                Directory.CreateDirectory(dir);
                // ResponseHeadersRead lets the body stream in chunks instead of being buffered
                // whole first.
                using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return (null, string.Format(StringTable.HttpFailed(), StringTable.DownloadFailed(), (int)response.StatusCode));
                // ContentLength may be null or 0. In that case no partial progress is reported,
                // only the final 1.0.
                long? total = response.Content.Headers.ContentLength;
                // Writing to a separate partial file means the installer name is given only to a
                // file that passed the hash check.
                string tmp = path + StringTable.PartialFileSuffix();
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
                        // For example, 40960 bytes done out of 81920 reports 0.5. A null total
                        // makes the lifted comparison false.
                        if (total > 0) progress?.Report((double)done / total.Value);
                    }
                }
                // The streams are already closed here, so the hash reads the complete file.
                string digest = HashOf(tmp);
                if (!string.Equals(digest, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // A mismatching download is deleted, and the final path is left as it was.
                    File.Delete(tmp);
                    return (null, StringTable.InstallerHashMismatch());
                }
                // Moved into place only after its hash matched.
                GeneralHelpers.MoveFile(tmp, path);
                progress?.Report(1.0);
                return (path, digest);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex) { return (null, StringTable.DownloadFailedPrefix() + ex.Message); }
        }

        public static bool LaunchInstaller(string installerPath, out string message)
        {
            try
            {
                // UseShellExecute lets the system open the file by its type instead of starting it
                // as a raw process.
                Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
                message = StringTable.InstallerStarted();
                return true;
            }
            catch (Exception ex)
            {
                // Any start failure is returned as text rather than thrown.
                message = StringTable.InstallerStartFailedPrefix() + ex.Message;
                return false;
            }
        }

        private static string HashOf(string path)
        {
            using var stream = File.OpenRead(path);
            // Returns the SHA-256 as hex. Callers compare it without regard to case, so the case
            // of the hex letters does not matter.
            return GeneralHelpers.ToHexString(GeneralHelpers.ComputeSha256(stream));
        }

        // ------------------------------------------------------------------ catalogs and profile

        public Task<(bool Ok, string Message, SystemTemplateCatalogResponse? Catalog)> FetchSystemTemplatesAsync(CancellationToken cancellationToken = default) =>
            FetchCatalogAsync<SystemTemplateCatalogResponse>("api/catalog/templates", StringTable.TemplatesFetchFailed(), StringTable.TemplatesSummary(),
                c => (c.SignedPayload, c.Signature, c.Revision, c.TemplatesSha256, c.Templates.Select(t => (t.Id, t.Version, t.Json)).ToList()), cancellationToken);

        /// <summary>
        /// Both catalog fetches share FetchCatalogAsync. The lambda maps each reply to the signed
        /// payload, signature, revision, hash and (id, version, json) items that the check uses.
        /// </summary>
        public Task<(bool Ok, string Message, SystemModuleCatalogResponse? Catalog)> FetchSystemModulesAsync(CancellationToken cancellationToken = default) =>
            FetchCatalogAsync<SystemModuleCatalogResponse>("api/catalog/modules", StringTable.ModulesFetchFailed(), StringTable.ModulesSummary(),
                c => (c.SignedPayload, c.Signature, c.Revision, c.ModulesSha256, c.Modules.Select(m => (m.Id, m.Version, m.Json)).ToList()), cancellationToken);

        /// <summary>Fetches a public catalog; summary is a format of the item count and the revision.</summary>
        private async Task<(bool Ok, string Message, T? Catalog)> FetchCatalogAsync<T>(string route, string failed, string summary,
            Func<T, (string Payload, string Signature, long Revision, string Sha256, List<(string Id, int Version, string Json)> Items)> parts,
            CancellationToken cancellationToken) where T : class
        {
            string nonce = ResponseVerifier.NewNonce();
            // Catalogs are fetched without a session, and the nonce goes in the query string.
            var r = await SendAsync(HttpMethod.Get, route + "?clientNonce=" + nonce, null, false, cancellationToken).ConfigureAwait(false);
            var cat = r.Success ? Read<T>(r.Body) : null;
            if (cat == null) return (false, ErrorText(r, failed), null);
            var p = parts(cat);
            string? error = VerifyCatalog(p.Payload, p.Signature, nonce, p.Revision, p.Sha256, p.Items);
            if (error != null) return (false, error, null);
            // For example, 12 items at revision 7 reach the summary format as 12 and 7.
            return (true, string.Format(summary, p.Items.Count, p.Revision), cat);
        }

        /// <summary>
        /// The id is escaped into the path, so an id containing '/' stays one segment.
        /// </summary>
        public Task<OpResult> PublishSystemTemplateAsync(string id, int version, string json) =>
            OpAsync(HttpMethod.Put, "api/catalog/templates/" + Uri.EscapeDataString(id), new TemplatePublishRequest { Version = version, Json = json });

        public Task<OpResult> PublishSystemModuleAsync(string id, int version, string json) =>
            OpAsync(HttpMethod.Put, "api/catalog/modules/" + Uri.EscapeDataString(id), new ModulePublishRequest { Version = version, Json = json });

        public Task<OpResult> DeleteSystemModuleAsync(string id) =>
            OpAsync(HttpMethod.Delete, "api/catalog/modules/" + Uri.EscapeDataString(id), null);

        public async Task<(bool Ok, string Message, UserProfileSnapshot? Profile)> PullProfileAsync(CancellationToken cancellationToken = default)
        {
            if (_session == null) return (false, StringTable.NotLoggedIn(), null);
            var r = await SendAsync(HttpMethod.Get, "api/profile", null, true, cancellationToken).ConfigureAwait(false);
            var profile = r.Success ? Read<UserProfileSnapshot>(r.Body) : null;
            // A 2xx reply whose body is not a profile counts as a failure.
            return profile == null ? (false, ErrorText(r, StringTable.ProfileFetchFailed()), null) : (true, string.Format(StringTable.ProfileRevision(), profile.Revision), profile);
        }

        public async Task<(bool Ok, string Message, UserProfileSaveResponse? Result)> PushProfileAsync(UserProfileUploadRequest request, CancellationToken cancellationToken = default)
        {
            if (_session == null) return (false, StringTable.NotLoggedIn(), null);
            var r = await SendAsync(HttpMethod.Put, "api/profile", request, true, cancellationToken).ConfigureAwait(false);
            // The body is parsed whenever a response arrived, so a refusal can still return the
            // server's save result along with the failure. Success needs both a 2xx code and
            // Success true.
            var saved = r.Reached ? Read<UserProfileSaveResponse>(r.Body) : null;
            return r.Success && saved is { Success: true }
                ? (true, string.Format(StringTable.ProfileUploaded(), saved.Revision), saved)
                : (false, ErrorText(r, StringTable.ProfileUploadFailed()), saved);
        }

        private async Task<OpResult> OpAsync(HttpMethod method, string path, object? body)
        {
            // Publish and delete calls take no cancellation token and need a session.
            if (_session == null) return new OpResult(false, StringTable.NotLoggedIn());
            var r = await SendAsync(method, path, body, true, CancellationToken.None).ConfigureAwait(false);
            return r.Success ? new OpResult(true, StringTable.Done()) : new OpResult(false, ErrorText(r, StringTable.RequestRefused()));
        }

        private string? VerifyCatalog(string payload, string signature, string nonce, long revision, string sha256,
                                      IEnumerable<(string Id, int Version, string Json)> items)
        {
            // When signatures are not required, the item hash is not checked either.
            if (!Options.RequireSignature) return null;
            var v = _verifier.Verify(payload, signature, nonce, DateTime.UtcNow, Options.MaxClockSkew,
                revision.ToString(CultureInfo.InvariantCulture), sha256 ?? string.Empty);
            if (!v.Ok) return v.Error;
            // For example, items (a, 2, {}) and (b, 1, []) hash the text "a\n2\n{}\nb\n1\n[]\n",
            // with versions written in the invariant culture.
            string text = string.Concat(items.Select(i => i.Id + "\n" + i.Version.ToString(CultureInfo.InvariantCulture) + "\n" + i.Json + "\n"));
            string actual = GeneralHelpers.ToHexString(GeneralHelpers.ComputeSha256(Encoding.UTF8.GetBytes(text)));
            // A null expected hash never matches, so it gives CatalogHashMismatch.
            return string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase) ? null : StringTable.CatalogHashMismatch();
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
                // An invalid ServerUrl throws while the URI is built and is caught below, so it
                // comes back as a Failure rather than an exception.
                using var request = new HttpRequestMessage(method, new Uri(new Uri(Options.ServerUrl.TrimEnd('/') + "/"), path));
                // Serialized by the body's runtime type, so the properties of a derived request
                // are included.
                if (body != null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
                // A token is attached only to auth calls that have a non-empty access token;
                // otherwise the request goes out without one.
                if (auth && _session?.AccessToken is { Length: > 0 } token)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // The body is read whole as a string before the response is disposed.
                reply = new Reply(response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), null);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex) { return new Reply(0, string.Empty, ex.Message); }

            // There is at most one retry, because the retry passes retried: true and the refresh
            // request itself is unauthenticated. A failed refresh returns the original 401.
            if (auth && !retried && reply.Code == HttpStatusCode.Unauthorized && await RefreshTokensAsync(cancellationToken).ConfigureAwait(false))
                return await SendAsync(method, path, body, auth, cancellationToken, retried: true).ConfigureAwait(false);
            return reply;
        }

        private static T? Read<T>(string body) where T : class
        {
            // Only JSON errors give null, and a body of "null" also deserializes to null.
            try { return JsonSerializer.Deserialize<T>(body, Json); }
            catch (JsonException) { return null; }
        }

        /// <summary>The server's own "error" text where it sent one.</summary>
        private static string ErrorText(Reply r, string what)
        {
            // Transport failures are handled first; otherwise the body's "error" string is used.
            // For example, a 500 with an HTML body fails to parse and gives the HttpFailed text.
            if (r.Failure != null) return StringTable.ServerUnreachablePrefix() + r.Failure;
            try
            {
                using var doc = JsonDocument.Parse(r.Body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("error", out var e)
                    && e.ValueKind == JsonValueKind.String && e.GetString() is { Length: > 0 } text)
                    return text;
            }
            catch (JsonException) { }
            return string.Format(StringTable.HttpFailed(), what, (int)r.Code);
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Setting _disposed under the lock stops StartHeartbeat from creating a new timer
                // later. The session and the stored files are left as they are.
                _disposed = true;
                _timer?.Dispose();
                _timer = null;
            }
            _http.Dispose();
            _verifier.Dispose();
        }
    }
}
