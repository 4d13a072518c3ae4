/*
 * Supplies the texts used by the license client and the login window, and every getter returns its
 * own method name through nameof. The GetText getters come in runs numbered 0–21, 26, 51–66, 82
 * and 166–199, and the named getters follow. No text here contains a placeholder, so any
 * string.Format built on one returns the bare name.
 */
namespace Localization
{
    /// <summary>
    /// The texts of this table are not in the repository. Each getter returns its own name (owner's rule).
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// The numbering lives only in the method names, and nothing maps an index to a getter, so
        /// each call must name a declared method.
        /// </summary>
        public static string GetText0() => nameof(GetText0);
        public static string GetText1() => nameof(GetText1);
        public static string GetText2() => nameof(GetText2);
        public static string GetText3() => nameof(GetText3);
        public static string GetText4() => nameof(GetText4);
        /// <summary>
        /// LicenseClient.StatusFor uses this text in place of the role whenever a status is not
        /// backed by a verified reply, so such a status shows the role "GetText5".
        /// </summary>
        public static string GetText5() => nameof(GetText5);
        public static string GetText6() => nameof(GetText6);
        public static string GetText7() => nameof(GetText7);
        public static string GetText8() => nameof(GetText8);
        public static string GetText9() => nameof(GetText9);
        public static string GetText10() => nameof(GetText10);
        public static string GetText11() => nameof(GetText11);
        public static string GetText12() => nameof(GetText12);
        public static string GetText13() => nameof(GetText13);
        public static string GetText14() => nameof(GetText14);
        public static string GetText15() => nameof(GetText15);
        public static string GetText16() => nameof(GetText16);
        public static string GetText17() => nameof(GetText17);
        public static string GetText18() => nameof(GetText18);
        public static string GetText19() => nameof(GetText19);
        public static string GetText20() => nameof(GetText20);
        public static string GetText21() => nameof(GetText21);
        public static string GetText26() => nameof(GetText26);
        public static string GetText51() => nameof(GetText51);
        public static string GetText52() => nameof(GetText52);
        public static string GetText53() => nameof(GetText53);
        public static string GetText54() => nameof(GetText54);
        public static string GetText55() => nameof(GetText55);
        public static string GetText56() => nameof(GetText56);
        public static string GetText57() => nameof(GetText57);
        public static string GetText58() => nameof(GetText58);
        public static string GetText59() => nameof(GetText59);
        public static string GetText60() => nameof(GetText60);
        public static string GetText61() => nameof(GetText61);
        public static string GetText62() => nameof(GetText62);
        public static string GetText63() => nameof(GetText63);
        public static string GetText64() => nameof(GetText64);
        public static string GetText65() => nameof(GetText65);
        public static string GetText66() => nameof(GetText66);
        public static string GetText82() => nameof(GetText82);
        public static string GetText166() => nameof(GetText166);
        public static string GetText167() => nameof(GetText167);
        public static string GetText168() => nameof(GetText168);
        public static string GetText169() => nameof(GetText169);
        public static string GetText170() => nameof(GetText170);
        public static string GetText171() => nameof(GetText171);
        public static string GetText172() => nameof(GetText172);
        public static string GetText173() => nameof(GetText173);
        public static string GetText174() => nameof(GetText174);
        public static string GetText175() => nameof(GetText175);
        public static string GetText176() => nameof(GetText176);
        public static string GetText177() => nameof(GetText177);
        public static string GetText178() => nameof(GetText178);
        public static string GetText179() => nameof(GetText179);
        public static string GetText180() => nameof(GetText180);
        public static string GetText181() => nameof(GetText181);
        public static string GetText182() => nameof(GetText182);
        public static string GetText183() => nameof(GetText183);
        public static string GetText184() => nameof(GetText184);
        public static string GetText185() => nameof(GetText185);
        public static string GetText186() => nameof(GetText186);
        public static string GetText187() => nameof(GetText187);
        public static string GetText188() => nameof(GetText188);
        public static string GetText189() => nameof(GetText189);
        public static string GetText190() => nameof(GetText190);
        public static string GetText191() => nameof(GetText191);
        public static string GetText192() => nameof(GetText192);
        public static string GetText193() => nameof(GetText193);
        public static string GetText194() => nameof(GetText194);
        public static string GetText195() => nameof(GetText195);
        public static string GetText196() => nameof(GetText196);
        public static string GetText197() => nameof(GetText197);
        public static string GetText198() => nameof(GetText198);
        public static string GetText199() => nameof(GetText199);

        // Named texts of LicenseClient. Used as formats: HttpFailed {0} what {1} code, InstallerFileName {0} version,
        // TemplatesSummary and ModulesSummary {0} count {1} revision, ProfileRevision and ProfileUploaded {0} revision.
        public static string CatalogHashMismatch() => nameof(CatalogHashMismatch);
        /// <summary>
        /// OpAsync returns this as the message of every successful publish or delete.
        /// </summary>
        public static string Done() => nameof(Done);
        public static string DownloadFailed() => nameof(DownloadFailed);
        /// <summary>
        /// Joined directly to the exception message, with no space between them.
        /// </summary>
        public static string DownloadFailedPrefix() => nameof(DownloadFailedPrefix);
        /// <summary>
        /// ErrorText and DownloadUpdateAsync pass a label and a status code to this text. Because
        /// it has no {0} or {1}, a 404 still yields just "HttpFailed".
        /// </summary>
        public static string HttpFailed() => nameof(HttpFailed);
        /// <summary>
        /// Used only when the download URL path has no file name. The version argument does not
        /// appear, so the file is named "InstallerFileName".
        /// </summary>
        public static string InstallerFileName() => nameof(InstallerFileName);
        /// <summary>
        /// Returned after the partial download has been deleted.
        /// </summary>
        public static string InstallerHashMismatch() => nameof(InstallerHashMismatch);
        public static string InstallerInfoMissing() => nameof(InstallerInfoMissing);
        public static string InstallerStartFailedPrefix() => nameof(InstallerStartFailedPrefix);
        public static string InstallerStarted() => nameof(InstallerStarted);
        public static string LicenseCheckFailed() => nameof(LicenseCheckFailed);
        /// <summary>
        /// LicenseValid is the message of a verified valid heartbeat, and LicenseCheckFailed is the
        /// label ErrorText gets for an invalid reply that carries no error of its own.
        /// </summary>
        public static string LicenseValid() => nameof(LicenseValid);
        /// <summary>
        /// LoginAsync appends the first heartbeat's message straight after this text, so a valid
        /// login reads "LoginDoneLicenseValid".
        /// </summary>
        public static string LoginDone() => nameof(LoginDone);
        /// <summary>
        /// Chosen instead of LoginDone when the server reports that the session was replaced.
        /// </summary>
        public static string LoginDoneSessionReplaced() => nameof(LoginDoneSessionReplaced);
        /// <summary>
        /// LoginAsync passes this to ErrorText only as a label. That label is lost inside the
        /// HttpFailed text, so it never reaches the user through that path.
        /// </summary>
        public static string LoginFailed() => nameof(LoginFailed);
        /// <summary>
        /// MembershipExpired is the heartbeat message for a verified but expired membership, and
        /// MembershipExpiredRenew is the reason IsUsableNow gives for a past expiry date.
        /// </summary>
        public static string MembershipExpired() => nameof(MembershipExpired);
        public static string MembershipExpiredRenew() => nameof(MembershipExpiredRenew);
        public static string ModulesFetchFailed() => nameof(ModulesFetchFailed);
        public static string ModulesSummary() => nameof(ModulesSummary);
        /// <summary>
        /// PullProfileAsync, PushProfileAsync and OpAsync return this without sending anything when
        /// there is no session.
        /// </summary>
        public static string NotLoggedIn() => nameof(NotLoggedIn);
        /// <summary>
        /// IsUsableNow gives this reason when the 离线宽限 state has passed its grace window.
        /// </summary>
        public static string OfflineGraceOver() => nameof(OfflineGraceOver);
        /// <summary>
        /// Appended to the installer path to form the temporary download file, so a path ending in
        /// "setup.exe" becomes "setup.exePartialFileSuffix".
        /// </summary>
        public static string PartialFileSuffix() => nameof(PartialFileSuffix);
        public static string ProfileFetchFailed() => nameof(ProfileFetchFailed);
        public static string ProfileRevision() => nameof(ProfileRevision);
        public static string ProfileUploadFailed() => nameof(ProfileUploadFailed);
        public static string ProfileUploaded() => nameof(ProfileUploaded);
        public static string RequestRefused() => nameof(RequestRefused);
        /// <summary>
        /// The label for a heartbeat that got no usable answer.
        /// </summary>
        public static string ServerNoAnswer() => nameof(ServerNoAnswer);
        /// <summary>
        /// ErrorText places this directly before the transport failure message whenever no response
        /// came back.
        /// </summary>
        public static string ServerUnreachablePrefix() => nameof(ServerUnreachablePrefix);
        public static string TemplatesFetchFailed() => nameof(TemplatesFetchFailed);
        /// <summary>
        /// FetchCatalogAsync formats this with the item count and the revision, but neither shows
        /// in the result.
        /// </summary>
        public static string TemplatesSummary() => nameof(TemplatesSummary);
        /// <summary>
        /// The name of the folder under StoreDirectory that holds downloaded installers.
        /// </summary>
        public static string UpdatesFolder() => nameof(UpdatesFolder);
        /// <summary>
        /// HeartbeatOnceAsync compares the server's VersionStatus with this text without regard to
        /// case. Only a match, such as "versionstatusdisabled", gives the 版本停用 state.
        /// </summary>
        public static string VersionStatusDisabled() => nameof(VersionStatusDisabled);

        // Named texts of LoginWindow.
        public static string AccountLogin() => nameof(AccountLogin);
        /// <summary>
        /// The LoginWindow getters follow the same rule as the rest.
        /// </summary>
        public static string AccountLoginHint() => nameof(AccountLoginHint);
        public static string AccountOrEmail() => nameof(AccountOrEmail);
        public static string AccountOrPasswordMissing() => nameof(AccountOrPasswordMissing);
        public static string Close() => nameof(Close);
        public static string Email() => nameof(Email);
        public static string LoggingIn() => nameof(LoggingIn);
        public static string Login() => nameof(Login);
        public static string LoginFailedPrefix() => nameof(LoginFailedPrefix);
        public static string MemberLogin() => nameof(MemberLogin);
        public static string MemberLoginHint() => nameof(MemberLoginHint);
        public static string Password() => nameof(Password);
        public static string RememberPassword() => nameof(RememberPassword);
    }
}
