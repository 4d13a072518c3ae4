/*
 * Connects a license client to an AutoCAD plugin. Init builds the options, decides whether
 * licensing is enforced, shares the client with FeatureGate and starts a background task that
 * resumes the license and then runs the sync and update steps. Ensure is the per-command gate and
 * returns true without any check when licensing is not enforced. OnStatusChanged handles client
 * status events: it resets account-scoped state when the username changes and reports each state
 * transition once. Every user message goes through ShowMessage, which posts to the dispatcher
 * captured in Init and writes to the active document's editor.
 */
using System;
using System.Windows.Threading;
using Autodesk.AutoCAD.Runtime;
using App.Strings;
using Zennevio.License;

namespace Zennevio.Cad
{
    /// <summary>
    /// 授权宿主：插件加载（Init）即联网校验；命令调用前用本地缓存再校验。
    /// </summary>
    public static class LicenseHost
    {
        /// <summary>
        /// Set by Init and cleared by Shutdown. Readers copy it into a local first, so a later
        /// Shutdown cannot null it between their check and their use.
        /// </summary>
        private static LicenseClient? _client;
        /// <summary>当前是否为生产构建（公钥已注入）。开发构建为 false → 授权被跳过。</summary>
        private static bool _enforced;
        /// <summary>
        /// Set on the first unenforced Ensure call, so the dev-mode notice appears once per load.
        /// </summary>
        private static bool _devNoticeShown;
        /// <summary>
        /// Captured from the thread that calls Init. ShowMessage and RunOnUiThread post to it when
        /// they are called from other threads, such as the background sync task.
        /// </summary>
        private static Dispatcher? _dispatcher;
        /// <summary>
        /// The state last seen by OnStatusChanged. It starts at the enum default, so a first status
        /// equal to that default produces no transition message.
        /// </summary>
        private static LicenseState _lastState;
        /// <summary>
        /// Username from the last Valid or Grace status. Unlicensed clears it, so signing in again
        /// counts as an account switch.
        /// </summary>
        private static string? _lastAccount;

        /// <summary>当前活动客户端（加载失败 / Setup 省略时为 null）。</summary>
        public static LicenseClient? Client => _client;
        /// <summary>授权是否生效（true=生产构建=启用；false=开发构建=放行）。</summary>
        public static bool Enforced => _enforced;

        /// <summary>
        /// 插件加载时调用：装配授权客户端并联网校验一次。
        /// 开发构建（公钥缺省）→ 不生效，Ensure 全放行。
        /// 设 ZENNEVIO_LICENSE_DEV=1 可强制走授权（自验用）。
        /// </summary>
        public static void Init()
        {
            try
            {
                // Must be captured before the background task below starts, because that task runs
                // on the thread pool and reaches the editor only through this dispatcher.
                _dispatcher = Dispatcher.CurrentDispatcher;
                var options = new LicenseOptions();
                // 自动算本插件构建哈希，服务器据此校验发行包一致性（用户不可填）
                var asmPath = typeof(LicenseHost).Assembly.Location;
                // Hashes the assembly file at the path it was loaded from.
                options.BuildHash = LicenseOptions.ComputeBuildHash(asmPath);
                options.ClientVersion = typeof(LicenseHost).Assembly.GetName().Version?.ToString(3)
                                        ?? options.ClientVersion;
                // Enforcement is on when a public key resolves, or when ZENNEVIO_LICENSE_DEV is
                // exactly "1". Signature checking follows the same flag.
                _enforced = options.ResolvePublicKey() != null
                            || Environment.GetEnvironmentVariable("ZENNEVIO_LICENSE_DEV") == "1";
                options.RequireSignature = _enforced;
                _client = new LicenseClient(options);
                FeatureGate.Client = _client; // 命令可用性门控共用本客户端
                // Subscribed before the resume below starts, so status changes raised during
                // resume reach OnStatusChanged.
                _client.StatusChanged += OnStatusChanged;
                // Fire-and-forget: Init returns at once. The catch below covers only the
                // synchronous setup, not exceptions thrown inside this task.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    var status = await _client.ResumeAsync().ConfigureAwait(false);
                    // Heartbeat and rule bundle sync run only when the state is not Unlicensed.
                    // The template sync, relation graph sync and update check then run in every
                    // case, in this order.
                    if (status.State != LicenseState.Unlicensed)
                    {
                        _client.StartHeartbeat();
                        await App.Capture.DranotroAgentBridge.SyncRuleBundleAsync(false).ConfigureAwait(false);
                    }
                    // 拉取系统模板；失败静默走永久内置包。
                    await ReportTemplateSyncAsync().ConfigureAwait(false);
                    await App.Capture.DranotroAgentBridge.SyncRelationGraphAsync().ConfigureAwait(false);
                    await CheckForUpdateAsync().ConfigureAwait(false);
                });
            }
            catch (Exception ex)
            {
                _enforced = true; // 加载失败 → 尝试继续以授权兜底
                ShowMessage("液化授权初始化异常：" + ex.Message);
            }
        }

        /// <summary>插件卸载时调用（停心跳）。</summary>
        public static void Shutdown()
        {
            // Detaches the handler before disposing the client, so OnStatusChanged is no longer
            // attached to a disposed client.
            if (_client != null)
            {
                _client.StatusChanged -= OnStatusChanged;
                _client.Dispose();
                _client = null;
            }
            // Cleared even when no client existed, so the gate is reset in every case.
            FeatureGate.Client = null;
        }

        /// <summary>
        /// 拉取系统模板并替换本地缓存。
        /// 成功返回 (true,原因)；失败返回 (false,原因)。
        /// </summary>
        internal static async System.Threading.Tasks.Task<(bool ok, string reason)> SyncTemplatesAsync()
        {
            var client = _client;
            // Returns before any network call if Init has not run or Shutdown has.
            if (client == null) return (false, "授权未就绪");
            var (ok, reason, catalog) = await client.FetchSystemTemplatesAsync().ConfigureAwait(false);
            if (!ok || catalog == null)
                return (false, reason);
            // A catalog with revision 0 and no templates leaves the cache untouched. Revision 3
            // with zero templates still calls ReplaceSystemCache with an empty sequence.
            if (catalog.Revision > 0 || catalog.Templates.Count > 0)
            {
                Zennevio.Core.TemplateStore.ReplaceSystemCache(
                    System.Linq.Enumerable.Select(catalog.Templates, t => (t.Id, t.Version, t.Json)));
            }
            // Success is reported whether or not the cache was replaced.
            return (true, reason);
        }

        private static async System.Threading.Tasks.Task ReportTemplateSyncAsync()
        {
            var (ok, reason) = await SyncTemplatesAsync().ConfigureAwait(false);
            // Shows a message only for a successful sync whose reason contains the notice marker
            // but not the exclusion marker. Failures stay silent.
            if (ok && reason.Contains(StringTable.TemplateNoticeMarker()) && !reason.Contains(StringTable.TemplateNoticeExclusion()))
                ShowMessage(StringTable.StringAt118() + reason);
        }

        private static async System.Threading.Tasks.Task CheckForUpdateAsync()
        {
            var client = _client;
            if (client == null) return;
            var update = await client.CheckUpdateAsync().ConfigureAwait(false);
            if (update == null || string.IsNullOrEmpty(update.LatestVersion))
                return;
            // A forced update announces itself and then downloads and launches the installer.
            // Otherwise the user is only notified, with release notes or fallback text.
            if (update.ForceUpdate)
            {
                ShowMessage(StringTable.ForceUpdatePrefix() + update.LatestVersion + StringTable.ForceUpdateSuffix());
                await ApplyUpdateAsync(client, update).ConfigureAwait(false);
            }
            else
            {
                ShowMessage(StringTable.UpdateAvailablePrefix() + update.LatestVersion + StringTable.UpdateAvailableMiddle()
                            + (string.IsNullOrWhiteSpace(update.ReleaseNotes)
                                ? StringTable.StringAt5()
                                : StringTable.ReleaseNotesPrefix() + update.ReleaseNotes));
            }
        }

        internal static async System.Threading.Tasks.Task ApplyUpdateAsync(LicenseClient client, UpdateCheckResponse update)
        {
            // Progress is shown in 20% buckets. With integer division, -1/20 is 0, so readings
            // below 20% print nothing. A value of 0.23 gives 23, which is bucket 1: it prints 23%
            // and moves the bucket on. At most one message appears per bucket from 1 to 5.
            int lastPercent = -1;
            // Progress<T> posts to the synchronization context captured at construction. On a pool
            // thread there is none, so callbacks run on pool threads and ShowMessage handles the
            // marshaling.
            var progress = new Progress<double>(value =>
            {
                int percent = (int)(value * 100d);
                if (percent / 20 != lastPercent / 20)
                {
                    lastPercent = percent;
                    ShowMessage(string.Format(StringTable.DownloadProgressFormat(), percent));
                }
            });
            var (installerPath, error) = await client.DownloadUpdateAsync(update, progress).ConfigureAwait(false);
            // A null path means the download failed, and error holds the reason.
            if (installerPath == null)
            {
                ShowMessage(StringTable.StatusPrefix() + error + StringTable.MessageSuffix());
                return;
            }
            string? launchMessage = null;
            // The launch outcome comes back through the ref string, which is shown whether or not
            // the launch succeeded.
            LicenseClient.LaunchInstaller(installerPath, ref launchMessage);
            ShowMessage(StringTable.StatusPrefix() + launchMessage + StringTable.MessageSuffix());
        }

        /// <summary>命令调用前校验：开发构建放行（仅提示一次）；生产构建按门控结果。</summary>
        public static bool Ensure(string command)
        {
            if (!_enforced)
            {
                if (!_devNoticeShown)
                {
                    _devNoticeShown = true;
                    ShowMessage(StringTable.DevModeNotice());
                }
                return true;
            }
            // Enforced builds defer entirely to FeatureGate, which uses the client assigned in
            // Init.
            var result = FeatureGate.Check(command);
            if (!result.Ok)
                ShowMessage(StringTable.BlockedPrefix() + result.Message + StringTable.MessageSuffix());
            return result.Ok;
        }

        private static void OnStatusChanged(LicenseStatus status)
        {
            var st = status.State;
            // Account handling runs only for Valid or Grace with a non-blank username that differs
            // case-insensitively from the last one, so "Bob" after "bob" is not a switch.
            if (st == LicenseState.Valid || st == LicenseState.Grace)
            {
                if (!string.IsNullOrWhiteSpace(status.Username)
                    && !string.Equals(_lastAccount, status.Username, StringComparison.OrdinalIgnoreCase))
                {
                    _lastAccount = status.Username;
                    // 换号 = 换一个账户作用域：清掉上一个账户的状态，防残留被新账户看见。
                    App.Capture.DranotroAgentBridge.ResetForNewAccount();
                    // Not awaited, so CompleteAccountSwitch runs before the template sync
                    // finishes.
                    _ = ReportTemplateSyncAsync();
                    App.Capture.DranotroAgentBridge.CompleteAccountSwitch();
                }
            }
            else if (status.State == LicenseState.Unlicensed)
            {
                _lastAccount = null; // 清登录 → 恢复游客，无需重新校验
            }
            // 状态提示仅在切换时告知一次
            if (status.State == _lastState)
                return;
            // Depends on enum declaration order: every state from Grace through Offline inclusive
            // counts as notable.
            bool notable = status.State >= LicenseState.Grace && status.State <= LicenseState.Offline;
            // Checked before _lastState is overwritten, because the restore notice needs the
            // previous state.
            if (_lastState == LicenseState.Offline && status.State == LicenseState.Valid && _enforced)
                ShowMessage(StringTable.LicenseRestoredNotice());
            _lastState = status.State;
            if (notable && _enforced)
                ShowMessage(StringTable.StatusPrefix() + status.Message + StringTable.MessageSuffix());
        }

        internal static void RunOnUiThread(Action action)
        {
            try
            {
                // Runs inline on the dispatcher thread, or when Init never captured a dispatcher.
                // Exceptions are swallowed.
                if (_dispatcher != null && !_dispatcher.CheckAccess())
                    _dispatcher.BeginInvoke(action);
                else
                    action();
            }
            catch { }
        }

        internal static void ShowMessage(string message)
        {
            try
            {
                // The closure captures the message, so the posted call writes the same text later.
                if (_dispatcher != null && !_dispatcher.CheckAccess())
                    _dispatcher.BeginInvoke(new Action(() => NotifyMessageCore(message)));
                else
                    NotifyMessageCore(message);
            }
            catch { }
        }

        private static void NotifyMessageCore(string message)
        {
            try
            {
                // AutoCAD 的 Document.Editor 在应用上下文中须排入命令上下文访问；
                // 否则可直接写。
                var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                var doc = dm?.MdiActiveDocument;
                // With no document manager or no active document, the message is dropped, not
                // queued.
                if (dm == null || doc == null)
                    return;
                if (dm.IsApplicationContext)
                    dm.ExecuteInCommandContextAsync(_ =>
                    {
                        // The document was captured before the context switch, so the text goes to
                        // the document that was active when the call was made.
                        doc.Editor.WriteMessage(message);
                        return System.Threading.Tasks.Task.CompletedTask;
                    }, null);
                else
                    doc.Editor.WriteMessage(message);
            }
            catch { }
        }
    }
}
