using 光泽度Pro.Service;

namespace 光泽度Pro.Tests.Cloud;

[Collection("Cloud")]
public class EmailAuthServiceTests(CloudStandInFixture cloud)
{
    [Fact]
    public async Task Code_sign_in_is_restored_at_start_and_sign_out_clears_it()
    {
        var auth = new EmailAuthService();
        Assert.True((await auth.RequestEmailCodeAsync("code@lab.test")).IsSuccess);
        var signIn = await auth.SignInWithEmailCodeAsync("code@lab.test", cloud.LastCodeFor("code@lab.test"));
        Assert.True(signIn.IsSuccess, signIn.Message);

        // A fresh instance shares no fields with auth, so restoring here proves the session was
        // persisted outside the object that signed in.
        var restored = await new EmailAuthService().RestoreSessionAsync();
        Assert.NotNull(restored);
        Assert.Equal(signIn.Value!.BusinessUserId, restored.BusinessUserId);
        Assert.Equal("code@lab.test", restored.Email);

        await auth.SignOutAsync();
        // Sign-out on the first instance must clear that persisted session, so a further new
        // instance restores null.
        Assert.Null(await new EmailAuthService().RestoreSessionAsync());
    }

    [Fact]
    public async Task Wrong_code_is_refused_with_the_server_message()
    {
        var auth = new EmailAuthService();
        await auth.RequestEmailCodeAsync("wrong@lab.test");

        var result = await auth.SignInWithEmailCodeAsync("wrong@lab.test", "wrong");

        Assert.False(result.IsSuccess);
        Assert.Equal("验证码错误或已过期", result.Message);
    }

    [Fact]
    public async Task Password_set_with_a_code_then_signs_in_alone()
    {
        var auth = new EmailAuthService();
        await auth.RequestEmailCodeAsync("pw@lab.test");
        // The code requested just above authorizes setting the password, and the result already
        // carries a session.
        var set = await auth.SetEmailPasswordAsync("pw@lab.test", cloud.LastCodeFor("pw@lab.test"), "Secret-123");
        Assert.True(set.IsSuccess, set.Message);

        var signIn = await auth.SignInWithEmailPasswordAsync("pw@lab.test", "Secret-123");
        Assert.True(signIn.IsSuccess, signIn.Message);
        Assert.Equal(set.Value!.BusinessUserId, signIn.Value!.BusinessUserId);
        // A second password for the same account must be refused, so sign-in checks the stored
        // password rather than just the email.
        Assert.False((await auth.SignInWithEmailPasswordAsync("pw@lab.test", "Other-123")).IsSuccess);
    }

    [Fact]
    public async Task Profile_is_saved_and_wechat_binds_once_the_status_is_confirmed()
    {
        var session = await cloud.SignInAsync("profile@lab.test");
        var auth = new EmailAuthService();

        var saved = await auth.UpdateProfileAsync(session, "质检一组", "蓝瑞涂料", "green");
        Assert.True(saved.IsSuccess, saved.Message);
        var ticket = await auth.CreateWechatBindTicketAsync(saved.Value!);
        Assert.True(ticket.IsSuccess, ticket.Message);
        Model.WechatBindStatus? status = null;
        // This polls at most five times with no delay and stops as soon as IsConfirmed is true.
        // status stays null if every call returns no value.
        for (var poll = 0; poll < 5 && status?.IsConfirmed != true; poll++)
        {
            status = (await auth.GetWechatBindStatusAsync(saved.Value!, ticket.Value!.BindToken)).Value;
        }

        Assert.True(status?.IsConfirmed);
        // The profile and the WeChat flag are read back through a refresh, so they come from the
        // server rather than from saved.Value.
        var refreshed = (await auth.RefreshSessionAsync(saved.Value!)).Value!;
        Assert.Equal(("质检一组", "蓝瑞涂料", "green"), (refreshed.DisplayName, refreshed.CompanyName, refreshed.AvatarKey));
        Assert.True(refreshed.HasBoundWechat);
    }
}
