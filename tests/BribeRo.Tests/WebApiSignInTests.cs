/*
 * The docking station's sign-in in the web browser (PKCE), through the program's own code with the
 * web API stand-in as the server, whose token the API may later refuse. The test plays the
 * operator's browser where the program opens one.
 */
using System.Net;
using WebApiStub;
using windowsClubProject;
using windowsClubProject.Platform;
using windowsClubProject.Properties;
using Xunit;
using static BribeRo.Tests.WebApiJobsTests;

namespace BribeRo.Tests;

[Collection("core")]
public sealed class WebApiSignInTests : IDisposable
{
    private readonly Action<string> systemBrowser = DockAuth.OpenBrowser;
    private StandInServer api;

    public void Dispose()
    {
        DockAuth.OpenBrowser = systemBrowser;
        api?.Dispose();
        Settings.Default.manualProxy = false;
        InternetTest.internetResult = false;
        MainForm.HIDAttachedState = false;
    }

    /// <summary>
    /// The operator's browser: opens the sign-in address through the proxy and follows the API's
    /// redirect back to the program's loopback listener.
    /// </summary>
    private void Browser(string url) => Task.Run(async () =>
    {
        using var web = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy("http://127.0.0.1:" + api.Port), AllowAutoRedirect = false });
        var answer = await web.GetAsync(url);
        using var local = new HttpClient(new SocketsHttpHandler { UseProxy = false });
        await local.GetAsync(answer.Headers.Location);
    });

    [Fact]
    public void SignInStoresADockTokenAndARefusedTokenNeedsSigningInAgain()
    {
        api = StartApi(Seed());
        DockAuth.OpenBrowser = Browser;

        var signIn = DockAuth.SignInAsync();
        Assert.True(signIn.Wait(TimeSpan.FromSeconds(30)));

        Assert.True(signIn.Result.Ok, signIn.Result.Message);
        Assert.StartsWith("stdk_", Settings.Default.dockToken);
        Assert.Equal((WebApiJobsTests.Dock, false), (Settings.Default.dockTokenSerial, DockAuth.SignInNeeded));

        lock (api.State) { api.State.Tokens.Clear(); }
        ApiHealthPost.NewHealthPost();

        Assert.True(DockAuth.SignInNeeded);
        Assert.Equal("", Settings.Default.dockToken);
    }

    [Fact]
    public void SignInTheOperatorRefusesStoresNoToken()
    {
        api = StartApi(Seed());
        // The browser comes back to the program's loopback address with the refusal.
        DockAuth.OpenBrowser = url => Task.Run(async () =>
        {
            var query = System.Web.HttpUtility.ParseQueryString(new Uri(url).Query);
            using var local = new HttpClient(new SocketsHttpHandler { UseProxy = false });
            await local.GetAsync(query["redirect_uri"] + "?error=access_denied&state=" + Uri.EscapeDataString(query["state"]));
        });

        var signIn = DockAuth.SignInAsync();
        Assert.True(signIn.Wait(TimeSpan.FromSeconds(30)));

        Assert.Equal((false, "The operator did not allow this docking station."), (signIn.Result.Ok, signIn.Result.Message));
        Assert.Equal("", Settings.Default.dockToken);
    }
}
