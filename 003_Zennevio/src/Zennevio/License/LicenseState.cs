namespace Zennevio.License
{
    /// <summary>授权状态枚举</summary>
    public enum LicenseState
    {
        /// <summary>
        /// Zero is the default value, so an unset state means not signed in.
        /// </summary>
        未登录 = 0,
        正常 = 1,
        离线宽限 = 2,
        会员到期 = 3,
        会话失效 = 4,
        账号停用 = 5,
        版本停用 = 6,
        网络断开 = 7,

        // Other names the callers use for the same values (LicenseStatus.CanUse, 006 LicenseHost).
        未初始化 = 未登录,
        NotLoggedIn = 未登录,
        None = 未登录,
        Active = 正常,
        OfflineGrace = 离线宽限,
        OfflineExpired = 网络断开,
    }
}
