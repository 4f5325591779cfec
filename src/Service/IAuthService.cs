using 光泽度Pro.Model;

namespace 光泽度Pro.Service;

/// <summary>
/// 账号服务：邮箱登录、会话恢复与刷新、账号资料、微信小程序绑定和退出登录。
/// </summary>
public interface IAuthService
{
    Task<UserSession?> RestoreSessionAsync();

    Task<AuthOperationResult<UserSession>> RefreshSessionAsync(UserSession session);

    Task<AuthOperationResult> RequestEmailCodeAsync(string email);

    Task<AuthOperationResult<UserSession>> SignInWithEmailPasswordAsync(string email, string password);

    Task<AuthOperationResult<UserSession>> SignInWithEmailCodeAsync(string email, string code);

    Task<AuthOperationResult<UserSession>> SetEmailPasswordAsync(string email, string code, string password);

    Task<AuthOperationResult<UserSession>> UpdateProfileAsync(UserSession session, string displayName, string companyName, string avatarKey);

    Task<IReadOnlyList<string>> GetRecentEmailsAsync();

    Task<AuthOperationResult<WechatBindTicket>> CreateWechatBindTicketAsync(UserSession session);

    Task<AuthOperationResult<WechatBindStatus>> GetWechatBindStatusAsync(UserSession session, string bindToken);

    Task SignOutAsync();
}
