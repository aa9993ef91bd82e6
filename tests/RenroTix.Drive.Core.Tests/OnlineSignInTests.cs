using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Sync;
using Xunit;

namespace RenroTix.Drive.Core.Tests;

/// <summary>Sign-in and sign-out against the stand-in server.</summary>
public class OnlineSignInTests
{
    [Fact]
    public async Task SignInWithAVerificationCode()
    {
        await using var f = await ServerFixture.StartAsync(s => s.Account.AskCode = true);
        var api = f.Client();

        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(ServerFixture.Email, "wrong"));
        Assert.NotNull(wrong.Field("password"));

        var first = await api.LoginAsync(ServerFixture.Email, ServerFixture.Password);
        Assert.True(first.OtpRequired);
        Assert.Null(first.Token);
        var badCode = await Assert.ThrowsAsync<ApiException>(() => api.VerifyCodeAsync(first.OtpTicket!, "x"));
        Assert.NotNull(badCode.Field("code"));

        await api.ResendCodeAsync(first.OtpTicket!);
        // The resend happens before this call, so LastCode has to give the newest code for the
        // verification to pass.
        var done = await api.VerifyCodeAsync(first.OtpTicket!, f.LastCode());
        Assert.Equal(("Test Owner", ServerFixture.Email), (done.User!.FullName, done.User.Email));
        api.SetToken(done.Token);
        Assert.Equal(2, (await api.GetSpacesAsync()).Spaces.Count);
    }

    [Fact]
    public async Task ARevokedTokenIsUnauthorized()
    {
        await using var f = await ServerFixture.StartAsync();
        var api = await f.SignedInAsync();
        var a = f.Engine(api, await ServerFixture.SpaceAsync(api), "a");
        await a.SyncOnceAsync();

        await api.LogoutAsync();

        var ex = await Assert.ThrowsAsync<ApiException>(() => a.SyncOnceAsync());
        Assert.True(ex.IsUnauthorized);
        Assert.Equal("unauthorized", (await Assert.ThrowsAsync<ApiException>(() => f.Client().GetSpacesAsync())).Code);

        // Its loop shows the lost sign-in; signed in again, the next pass clears it.
        a.Start();
        await Until(() => a.Errors.ContainsKey("__auth"));
        a.Stop();
        api.SetToken((await api.LoginAsync(ServerFixture.Email, ServerFixture.Password)).Token);
        // The timestamp is taken before restarting, so the wait below only ends after a pass that
        // ran with the new token.
        var before = a.LastSyncedAt;
        a.Start();
        await Until(() => a.LastSyncedAt != before && a.State != SyncState.Syncing);
        Assert.Equal(SyncState.Idle, a.State);
    }

    /// <summary>
    /// Polls every 50 ms at most 200 times, about ten seconds, and returns quietly when time runs
    /// out, so the assertion after each call does the actual checking.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
    }
}
