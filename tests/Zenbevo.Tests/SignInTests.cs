using System.Net.Http;
using Microsoft.Extensions.Time.Testing;

namespace Zenbevo.Tests;

public class SignInTests
{
    private readonly FakeTimeProvider _time = new();

    [Fact]
    public async Task EmailSignInLoadsBlockedApps()
    {
        var state = TestApp.Create(_time);
        await state.SignInAsync(TestApp.Email, TestApp.Password);
        Assert.True(state.IsAuthenticated);
        Assert.Equal(["steam", "discord", "reddit"], state.BlockedApps);
    }

    [Fact]
    public async Task WrongPasswordShowsServerError()
    {
        var state = TestApp.Create(_time);
        // The message is the error text from the server's 401 body, not a generic HTTP status
        // message.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => state.SignInAsync(TestApp.Email, "wrong"));
        Assert.Equal("invalid email or password", error.Message);
        Assert.False(state.IsAuthenticated);
    }

    [Fact]
    public async Task GoogleSignInThroughBrowser()
    {
        var state = TestApp.Create(_time);
        await state.SignInWithGoogleAsync();
        Assert.True(state.IsAuthenticated);
        Assert.NotEmpty(state.BlockedApps);
    }

    [Fact]
    public async Task SessionIsRestoredUntilSignOut()
    {
        var dir = TestApp.NewDataDir();
        // Only the shared data directory links this instance to the restarted one below.
        await TestApp.Create(_time, dataDir: dir).SignInAsync(TestApp.Email, TestApp.Password);

        var restarted = TestApp.Create(_time, dataDir: dir);
        await restarted.StartAsync();
        Assert.True(restarted.IsAuthenticated);
        Assert.Equal(3, restarted.BlockedApps.Count);

        // The server store is shared by all tests, so the count is compared before and after
        // instead of to a fixed number.
        var tokens = TestApp.Server.Tokens.Count;
        await restarted.SignOutAsync();
        Assert.False(restarted.IsAuthenticated);
        Assert.Equal(tokens - 1, TestApp.Server.Tokens.Count);

        // A third start from the same directory is not signed in, so signing out must also have
        // removed the saved session.
        var again = TestApp.Create(_time, dataDir: dir);
        await again.StartAsync();
        Assert.False(again.IsAuthenticated);
    }
}
