using System.Text.RegularExpressions;
using CloudStandIn;
using Microsoft.AspNetCore.Builder;
using 光泽度Pro.Model;
using 光泽度Pro.Service;

namespace 光泽度Pro.Tests.Cloud;

/// <summary>
/// 云端替身在本机回环（随机端口）上运行；程序从 MyDocuments\光泽度Pro\Data\lanritia_auth_config.json
/// 读取地址（HOME 已由 TestHome 指向临时目录），这里把它指向替身。替身"发出"的验证码写在 Mail 里。
/// </summary>
public sealed class CloudStandInFixture : IAsyncLifetime
{
    private readonly StringWriter _mail = new();
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        // Request threads of the server write codes while a test thread reads _mail, hence the
        // synchronized wrapper. The URL is read from _app.Urls only after StartAsync.
        _app = CloudServer.Create(0, TextWriter.Synchronized(_mail));
        await _app.StartAsync();
        var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "光泽度Pro", "Data");
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllText(Path.Combine(dataDirectory, "lanritia_auth_config.json"), $"{{ \"apiBaseUrl\": \"{_app.Urls.First()}\" }}");
    }

    /// <summary>
    /// Regex.Escape keeps the '.' in an address literal. Last() picks the newest code when one
    /// email requested several, and throws if none was printed.
    /// </summary>
    public string LastCodeFor(string email) =>
        Regex.Matches(_mail.ToString(), Regex.Escape(email) + @" 的验证码：(\d+)").Last().Groups[1].Value;

    public async Task<UserSession> SignInAsync(string email)
    {
        var auth = new EmailAuthService();
        await auth.RequestEmailCodeAsync(email);
        var result = await auth.SignInWithEmailCodeAsync(email, LastCodeFor(email));
        // Value! is taken without checking IsSuccess, so a failed sign-in surfaces later as a null
        // session.
        return result.Value!;
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

[CollectionDefinition("Cloud")]
public sealed class CloudCollection : ICollectionFixture<CloudStandInFixture>;
