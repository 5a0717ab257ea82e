// Stand-in for the user's browser: opens a URL and follows its redirects, as a browser does when
// the app sends the user to sign in.
namespace Zenbevo.Hosts;

public static class StandInBrowser
{
    private static readonly HttpClient Http = new();

    public static void Open(string url) => _ = Http.GetAsync(url);
}
