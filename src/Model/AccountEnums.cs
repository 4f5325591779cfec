namespace 光泽度Pro.Model
{
    /// <summary>
    /// 登录状态；SignedOut 必须为 0（未登录即本地模式）。
    /// </summary>
    public enum AuthStatus
    {
        SignedOut = 0,
        SigningIn,
        SignedIn,
        TokenExpired,
        Syncing,
        SyncFailed
    }

    /// <summary>
    /// 登录方式（以数字存于 auth_session.json）。
    /// </summary>
    public enum LoginProvider
    {
        Email = 0
    }

    /// <summary>
    /// 绑定设备中的角色。
    /// </summary>
    public enum DeviceBindingRole
    {
        None = 0,
        Owner,
        Operator,
        Viewer
    }

    /// <summary>
    /// 绑定设备的在线状态。
    /// </summary>
    public enum BoundDeviceOnlineStatus
    {
        Unknown = 0,
        Online,
        Offline
    }
}
