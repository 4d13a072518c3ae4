/*
 * Registers AutoCAD commands that open the license login window in two modes, open the update
 * window, or log out, all through the shared client held by LicenseHost.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Zennevio.Cad;

/// <summary>
/// 라이선스 계정 로그인과 설치 실행형 업데이트 명령 (2027 전용).
/// </summary>
public sealed class LicenseCommands
{
    /// <summary>SJ2_LOGIN - 라이선스 계정으로 로그인</summary>
    [CommandMethod("SJ2_LOGIN")]
    public void Login() => ShowLoginWindow(false);

    /// <summary>SJ2_MEMBER - 회원 계정(이메일/비밀번호)으로 로그인</summary>
    [CommandMethod("SJ2_MEMBER")]
    public void Member() => ShowLoginWindow(true);

    /// <summary>
    /// accountOptional is true only for SJ2_MEMBER; when LicenseHost has no client, because init
    /// failed or Shutdown ran, an error is written and no window opens.
    /// </summary>
    private static void ShowLoginWindow(bool accountOptional)
    {
        var client = LicenseHost.Client;
        if (client is null)
        {
            LicenseHost.RunOnMainThread(L.Get("license.error.initFailed"));
            return;
        }
        var win = new Zennevio.License.LoginWindow(client, accountOptional, false);
        CadApplication.ShowModalWindow(CadApplication.MainWindow.Handle, win, false);
    }

    /// <summary>SJ2_UPDATE - 새 버전 설치 실행(다운로드 후 원클릭 설치)</summary>
    [CommandMethod("SJ2_UPDATE")]
    public void Update()
    {
        var client = LicenseHost.Client;
        if (client is null)
        {
            LicenseHost.RunOnMainThread(L.Get("license.error.initFailed"));
            return;
        }
        // Light mode is chosen only when the current theme is the very Theme.Light instance,
        // compared by reference rather than by value.
        var light = ReferenceEquals(global::Zennevio.Workbench.Theme.Current, global::Zennevio.Workbench.Theme.Light);
        var win = new Zennevio.License.UpdateWindow(client, light);
        CadApplication.ShowModalWindow(CadApplication.MainWindow.Handle, win, false);
    }

    /// <summary>SJ2_LOGOUT - 라이선스 로그아웃</summary>
    [CommandMethod("SJ2_LOGOUT")]
    public void Logout()
    {
        var client = LicenseHost.Client;
        if (client is null) return;
        // Logout runs unawaited on the thread pool, so the done message is written before it
        // finishes and its failures are not reported here.
        _ = System.Threading.Tasks.Task.Run(() => client.LogoutAsync());
        LicenseHost.RunOnMainThread(L.Get("license.logout.done"));
    }
}
