using System.Net;
using System.Text;
using Evvovel.Arc;

namespace Security.Tests.Arc;

public sealed class ArcClientTests
{
    private static readonly ArcActivationRequest Activation = new("demo", "CODE-1234", Platform: "linux-x64", ProductVersion: "1.0", Channel: "stable");

    [Theory]
    [InlineData("http://arc.example.test", false)]
    [InlineData("https://user:pw@arc.example.test", false)]
    [InlineData("http://127.0.0.1:5000", true)]
    public void AcceptsOnlyHttpsOrLoopbackEndpoints(string baseUrl, bool accepted)
    {
        var error = Record.Exception(() => new ArcClient(new HttpClient(), baseUrl));
        if (accepted) Assert.Null(error);
        else Assert.Equal("ARC_ERR_CLIENT_ENDPOINT_INVALID", Assert.IsType<ArgumentException>(error).Message.Split(' ')[0]);
    }

    [Fact]
    public async Task TurnsAnErrorResponseIntoItsArcError()
    {
        var server = new Server(HttpStatusCode.Forbidden, """
            {"error":{"code":"ARC_ERR_ACTIVATION_DENIED","message_user":"This key is not valid.","reason_code":"key_unknown","retryable":false,"support_required":true}}
            """, "arq-0123456789abcdefghij");

        var result = await new ArcClient(new HttpClient(server), "http://127.0.0.1:9").ActivateAsync(Activation);

        Assert.False(result.Success);
        Assert.Equal(new ArcError("ARC_ERR_ACTIVATION_DENIED", "This key is not valid.", "key_unknown", false, true, "ARQ-0123456789ABCDEFGHIJ", 403), result.Error);
        Assert.Equal(("ARQ-0123456789ABCDEFGHIJ", 403), (result.RequestId, result.HttpStatus));
        Assert.Equal("http://127.0.0.1:9/api/v1/activate", server.Requests.Single().Url);
        Assert.Contains("\"platform\":\"linux-x64\"", server.Requests.Single().Body);
    }

    [Theory]
    [InlineData(502, "<html>bad gateway</html>", true)]
    [InlineData(400, """{"error":{"code":"X"}}""", false)]
    public async Task ABodyWithoutTheErrorContractBecomesAnHttpError(int status, string body, bool retryable)
    {
        var result = await new ArcClient(new HttpClient(new Server((HttpStatusCode)status, body, "not-a-reference")), "http://127.0.0.1:9").ActivateAsync(Activation);

        Assert.Equal(("ARC_ERR_HTTP_RESPONSE_INVALID", retryable, "", status), (result.Error?.Code, result.Error?.Retryable, result.Error?.RequestId, result.Error?.HttpStatus));
    }

    [Theory]
    [InlineData("Linux-X64", "1.0", "ARC_ERR_PLATFORM_INVALID")]
    [InlineData("linux-x64", "1..0", "ARC_ERR_PRODUCT_VERSION_INVALID")]
    [InlineData("linux-x64", "", "ARC_ERR_CLIENT_CONFIGURATION_INVALID")]
    public async Task RefusesABadRequestBeforeSendingIt(string platform, string productVersion, string code)
    {
        var server = new Server(HttpStatusCode.OK, "{}", "");
        var result = await new ArcClient(new HttpClient(server), "http://127.0.0.1:9").ActivateAsync(Activation with { Platform = platform, ProductVersion = productVersion });
        Assert.Equal(code, result.Error?.Code);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task RefreshWithoutAProductVersionIsSent()
    {
        var server = new Server(HttpStatusCode.Forbidden, """
            {"error":{"code":"ARC_ERR_LICENSE_NOT_FOUND","message_user":"No licence to refresh.","retryable":false,"support_required":true}}
            """, "arq-0123456789abcdefghij");

        var result = await new ArcClient(new HttpClient(server), "http://127.0.0.1:9").RefreshAsync("demo", "lic-1", "act-1", "linux-x64", "0.7.15");

        Assert.Equal(("ARC_ERR_LICENSE_NOT_FOUND", 403), (result.Error?.Code, result.HttpStatus));
        Assert.Equal("http://127.0.0.1:9/api/v1/license/refresh", server.Requests.Single().Url);
    }

    [Fact]
    public async Task AnHttpClientTimeoutBecomesARetryableNetworkError()
    {
        var server = new Server(HttpStatusCode.OK, "{}", "", Timeout.InfiniteTimeSpan);
        var result = await new ArcClient(new HttpClient(server) { Timeout = TimeSpan.FromMilliseconds(200) }, "http://127.0.0.1:9").ActivateAsync(Activation);

        Assert.Equal(("ARC_ERR_NETWORK", true, null), (result.Error?.Code, result.Error?.Retryable, result.HttpStatus));
    }

    /// <summary>
    /// Answers every request with one status, body and X-Request-ID, after an optional delay, and
    /// records what was sent.
    /// </summary>
    private sealed class Server(HttpStatusCode status, string body, string requestId, TimeSpan delay = default) : HttpMessageHandler
    {
        public List<(string Url, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add((request.RequestUri!.ToString(), await request.Content!.ReadAsStringAsync(cancellationToken)));
            await Task.Delay(delay, cancellationToken);
            var response = new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            response.Headers.Add("X-Request-ID", requestId);
            return response;
        }
    }
}
