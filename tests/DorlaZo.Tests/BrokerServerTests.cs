using BrokerServer;
using DorlaZo.Desktop.Services;

namespace DorlaZo.Tests;

public class BrokerServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task SignsInWithTheRightPasswordOnly()
    {
        var api = await server.SignInAsync();
        Assert.False(string.IsNullOrEmpty(api.AccessToken));
        Assert.Equal(Broker.DemoLogin, (await api.GetAccountAsync(Broker.DemoLogin))!.Login);

        var wrong = new ApiService();
        wrong.SetBaseUrl(server.BaseUrl);
        var e = await Assert.ThrowsAsync<HttpRequestException>(() => wrong.LoginAsync(Broker.DemoLogin, "wrong", "Demo"));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, e.StatusCode);
        await Assert.ThrowsAsync<HttpRequestException>(() => wrong.GetSymbolsAsync());
    }
}
