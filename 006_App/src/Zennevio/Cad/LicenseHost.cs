/*
 * Sets up the license client for the CAD entry point and routes its output: Init decides
 * enforcement, hooks status changes and starts a background warm-up, Ensure gates each command,
 * and RunOnMainThread marshals messages to the dispatcher captured in Init and writes them to the
 * active document's command line. Shutdown unhooks and disposes the client and clears FeatureGate.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using App.Cabinet.Ui;
using Zennevio.Core;
using Zennevio.License;

namespace Zennevio.Cad;

/// <summary>
/// 라이선스·업데이트 중앙 초기화 (CAD 2027 엔트리).
/// 공개키가 있으면 서명검증을 강제한다.
/// </summary>
public static class LicenseHost
{
    /// <summary>
    /// Null until Init succeeds and again after Shutdown; FeatureGate.Client is set to the same
    /// instance.
    /// </summary>
    private static LicenseClient? _client;
    private static bool _enforced;
    /// <summary>
    /// Dispatcher of the thread that called Init; while it is null, RunOnMainThread runs everything
    /// inline on the caller.
    /// </summary>
    private static Dispatcher? _ui;

    public static LicenseClient? Client => _client;

    /// <summary>라이선스 검증 강제 모드(공개키 내장 빌드)일 때 true.</summary>
    public static bool Enforced => _enforced;

    public static void Init()
    {
        try
        {
            // Captured first so the warm-up task and the catch below can marshal messages back to
            // this thread.
            _ui = Dispatcher.CurrentDispatcher;
            var options = new LicenseOptions();
            var self = typeof(LicenseHost).Assembly.Location;
            options.BuildHash = LicenseOptions.ComputeBuildHash(self);
            options.ClientVersion =
                typeof(LicenseHost).Assembly.GetName().Version?.ToString(3) ?? options.ClientVersion;

            // 공개키가 있으면 서명검증 강제. 키 없는 빌드는 주의 배너 허용.
            _enforced = options.ResolvePublicKey() is not null
                        || Environment.GetEnvironmentVariable(EnvKeys.PublicKey) == EnvKeys.PublicKeyOffToken;
            options.RequireSignature = _enforced;

            _client = new LicenseClient(options);
            FeatureGate.Client = _client;
            _client.StatusChanged += OnStatusChanged;

            _ = Task.Run(WarmupAsync);
        }
        catch (Exception ex)
        {
            // A failed init falls back to enforced mode, so Ensure consults FeatureGate instead of
            // passing every command.
            _enforced = true;
            RunOnMainThread(L.Get("license.error.init") + ex.Message);
        }
    }

    /// <summary>세션 복원 후 프로필·템플릿·모듈·업데이트를 차례로 확인.</summary>
    private static async Task WarmupAsync()
    {
        // Heartbeat and profile pull run only when the resumed state is not NotLoggedIn; catalog,
        // module and update checks run either way, strictly in sequence.
        var st = await _client!.ResumeAsync().ConfigureAwait(false);
        if (st.State != LicenseState.NotLoggedIn)
        {
            _client!.StartHeartbeat();
            await CloudSyncService.PullProfileAsync(false).ConfigureAwait(false);
        }
        await RefreshCatalogAndNotifyAsync().ConfigureAwait(false);
        await CloudSyncService.FetchSystemModulesAsync().ConfigureAwait(false);
        await CheckUpdateAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// 공개 카탈로그 최신화 — 받은 시스템 템플릿으로 캐시를 교체한다.
    /// </summary>
    internal static async Task<(bool ok, string message)> RefreshTemplateCatalogAsync()
    {
        var client = _client;
        if (client is null) return (false, L.Get("license.error.initFailed"));
        var (ok, message, cat) = await client.FetchSystemTemplatesAsync().ConfigureAwait(false);
        if (!ok || cat is null) return (false, message);
        // Revision 0 with no templates keeps the existing cache, yet success is still returned.
        if (cat.Revision > 0 || cat.Templates.Count > 0)
            TemplateStore.ReplaceSystemCache(
                cat.Templates.Select(t => (t.Id, t.Version, t.Json)));
        return (true, message);
    }

    /// <summary>카탈로그 갱신 뒤 회신 메시지에 안내할 내용이 있으면 커맨드 라인에 표시.</summary>
    private static async Task RefreshCatalogAndNotifyAsync()
    {
        var (ok, message) = await RefreshTemplateCatalogAsync().ConfigureAwait(false);
        // Shown only when the message contains the total marker but not the count marker; failures
        // stay silent.
        if (ok && message.Contains(L.Get("ttl.marker.total")) && !message.Contains(L.Get("ttl.marker.count")))
            RunOnMainThread(L.Get("license.offline.delta") + message);
    }

    public static void Shutdown()
    {
        if (_client is not null)
        {
            // Unhooked before Dispose so no later status event reaches OnStatusChanged; calling
            // Shutdown twice only clears FeatureGate.Client again.
            _client.StatusChanged -= OnStatusChanged;
            _client.Dispose();
            _client = null;
        }
        FeatureGate.Client = null;
    }

    /// <summary>UI 스레드로 액션을 전달.</summary>
    internal static void RunOnMainThread(Action action)
    {
        try
        {
            // BeginInvoke does not wait for the action; exceptions from an inline action or from
            // dispatching are swallowed.
            if (_ui is not null && !_ui.CheckAccess()) _ui.BeginInvoke(action);
            else action();
        }
        catch (Exception) { }
    }

    internal static void RunOnMainThread(string message)
    {
        try
        {
            if (_ui is not null && !_ui.CheckAccess())
                _ui.BeginInvoke(new Action(() => ShowOnMainThread(message)));
            else ShowOnMainThread(message);
        }
        catch (Exception) { }
    }

    private static void ShowOnMainThread(string message)
    {
        try
        {
            var docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            var doc = docs?.MdiActiveDocument;
            // Without a document manager or an active document the message is dropped.
            if (docs is null || doc is null) return;
            // From application context the write goes through ExecuteInCommandContextAsync so it
            // runs in a command context.
            if (docs.IsApplicationContext)
                docs.ExecuteInCommandContextAsync(_ =>
                {
                    doc.Editor.WriteMessage(message);
                    return Task.CompletedTask;
                }, null);
            else
                doc.Editor.WriteMessage(message);
        }
        catch (Exception) { }
    }

    private static async Task CheckUpdateAsync()
    {
        var client = _client;
        if (client is null) return;
        var info = await client.CheckUpdateAsync().ConfigureAwait(false);
        if (info is null || string.IsNullOrEmpty(info.LatestVersion)) return;
        // Forced updates announce the version, then download and launch the installer; otherwise
        // only a notice is written.
        if (info.ForceUpdate)
        {
            RunOnMainThread(L.Format("license.update.mandatory", info.LatestVersion));
            await PromptUpgradeAsync(client, info).ConfigureAwait(false);
        }
        else
        {
            RunOnMainThread(L.Format("license.update.available", info.LatestVersion) +
                       (string.IsNullOrWhiteSpace(info.ReleaseNotes) ? L.Get("license.update.notesContinued") : L.Get("license.update.notesPrefix") + info.ReleaseNotes));
        }
    }

    /// <summary>강제 업데이트 다운로드 후 설치 프로그램 실행.</summary>
    internal static async Task PromptUpgradeAsync(LicenseClient client, UpdateCheckResponse info)
    {
        // Reports in 20% steps: lastPct starts at -1 and -1 / 20 is 0, so 0–19% print nothing, 20%
        // moves to bucket 1 and prints, then the first values reaching 40, 60, 80 and 100 print.
        var lastPct = -1;
        var progress = new Progress<double>(p =>
        {
            var pct = (int)(p * 100);
            if (pct / 20 != lastPct / 20) { lastPct = pct; RunOnMainThread($"업데이트 다운로드 중… ({pct}%)"); }
        });
        var (path, error) = await client.DownloadUpdateAsync(info, progress).ConfigureAwait(false);
        // A null path stops with the download error; otherwise LaunchInstaller's message is shown
        // whatever its outcome.
        if (path is null) { RunOnMainThread(L.Get("license.notice.prefix") + error + L.Get("license.error.retryHint")); return; }
        LicenseClient.LaunchInstaller(path, out var message);
        RunOnMainThread(L.Get("license.notice.prefix") + message + L.Get("license.error.retryHint"));
    }

    // ----------------------------------------------------------------- helpers

    /// <summary>
    /// 명령 진입 시 권한 검사. 개발 모드(공개키 없는 로컬 빌드)는 통과시키고,
    /// 배포 모드에서는 로그인·만료·권한에 따라 명령을 차단한다.
    /// </summary>
    public static bool Ensure(string command)
    {
        // Unenforced builds allow every command and print the dev-mode banner once, guarded by
        // _banneredDev, which nothing resets.
        if (!_enforced)
        {
            if (!_banneredDev)
            {
                _banneredDev = true;
                RunOnMainThread(L.Get("license.banner.devMode"));
            }
            return true;
        }
        var result = FeatureGate.Check(command);
        if (!result.Ok) RunOnMainThread(L.Get("license.banner.blocked") + result.Message + L.Get("license.error.retryHint"));
        return result.Ok;
    }

    /// <summary>
    /// 상태 변경 처리. 하트비트 주기마다 호출되므로 안내는 상태 전이 때만 띄운다.
    /// </summary>
    private static void OnStatusChanged(LicenseStatus status)
    {
        // 로그인 계정 전환 — 프로필·템플릿·모듈을 새 계정 기준으로 다시 받는다.
        if ((status.State == LicenseState.Active || status.State == LicenseState.OfflineGrace)
            && !string.IsNullOrWhiteSpace(status.Username)
            && !string.Equals(_lastUsername, status.Username, StringComparison.OrdinalIgnoreCase))
        {
            // Only Active or OfflineGrace with a non-blank name counts as a switch, compared
            // ignoring case.
            _lastUsername = status.Username;
            CloudSyncService.RunPullProfileInBackground();
            _ = RefreshCatalogAndNotifyAsync();
            CloudSyncService.RunModuleCheckInBackground();
        }
        else if (status.State == LicenseState.NotLoggedIn)
        {
            _lastUsername = null;   // 로그아웃 후 재로그인(같은 계정 포함)도 정상 경로
        }

        // The code below runs only on a state change; _lastState starts at the enum default, so a
        // first status of that value shows nothing.
        if (status.State == _lastState) return;
        // Relies on enum order: every state from OfflineGrace through OfflineExpired is
        // restricted.
        bool restricted = status.State is >= LicenseState.OfflineGrace and <= LicenseState.OfflineExpired;

        // The recovery banner appears only for a direct OfflineExpired to Active change while
        // enforced.
        if (_lastState == LicenseState.OfflineExpired && status.State == LicenseState.Active && _enforced)
            RunOnMainThread(L.Get("banner.onlineRecovered"));

        _lastState = status.State;
        if (restricted && _enforced)
            RunOnMainThread(L.Get("license.notice.prefix") + status.Message + L.Get("license.error.retryHint"));
    }

    private static bool _banneredDev;
    private static LicenseState _lastState;    // 배너 전이 감지(NotLoggedIn 포함)
    private static string? _lastUsername;      // 계정 전환 감지
}
