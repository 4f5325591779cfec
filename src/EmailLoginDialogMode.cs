namespace 光泽度Pro
{
    /// <summary>
    /// 邮箱登录窗口的方式；Password 必须为 0（窗口默认以密码登录打开）。
    /// </summary>
    public enum EmailLoginDialogMode
    {
        Password = 0,
        Code,
        SetPassword
    }
}
