/*
 * Tests for the API client, each run against a FakeCloud whose Respond delegate returns canned
 * replies and whose Requests list records every request with its body. They check request signing
 * and rate-limit reading, status and command calls, the three connection-test outcomes, that a 401
 * is not retried, that a server error is retried for reads but not for commands, and that the
 * saved daily call count is kept only for the current day.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SwitchBotWin.Models;
using SwitchBotWin.Models.Exceptions;
using Xunit;

namespace SwitchBotWin.Tests;

public class ApiClientTests : AppDataTest
{
    [Fact]
    public async Task ListsDevices_SignsRequest_ReadsRateLimitHeaders()
    {
        var cloud = new FakeCloud();
        using var client = cloud.Client();

        var result = await client.GetDevicesAsync();

        Assert.Equal(100, result.StatusCode);
        Assert.Equal(2, result.Body!.DeviceList.Count);
        Assert.Equal("Air Conditioner", result.Body.InfraredRemoteList[0].RemoteType);
        // RemainingApiCalls must take the value from the rate-limit header of FakeCloud's default
        // reply.
        Assert.Equal(9990, client.RemainingApiCalls);
        var request = cloud.Requests.Single().Request;
        Assert.Equal("/v1.1/devices", request.RequestUri!.AbsolutePath);
        string Header(string name) => request.Headers.GetValues(name).Single();
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("SECRET"));
        // The expected sign is rebuilt here from the t and nonce the client actually sent: Base64
        // of HMAC-SHA256 over token + t + nonce, keyed by the secret.
        var expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("TOKEN" + Header("t") + Header("nonce"))));
        Assert.Equal("TOKEN", Header("Authorization"));
        Assert.Equal(expected, Header("sign"));
    }

    [Fact]
    public async Task ReadsStatus_AndSendsCommandBody()
    {
        var cloud = new FakeCloud
        {
            Respond = (request, _) => FakeCloud.Json(request.Method == HttpMethod.Get
                ? """{"statusCode":100,"message":"success","body":{"lockState":"unlocked","battery":80}}"""
                : """{"statusCode":100,"message":"success","body":{}}""")
        };
        using var client = cloud.Client();

        var status = await client.GetDeviceStatusAsync("LOCK01");
        var sent = await client.SendCommandAsync("LOCK01", new CommandRequest { Command = "lock", Parameter = "default", CommandType = "command" });

        Assert.Equal("unlocked", status.Body!.LockState);
        Assert.Equal(80, status.Body.Battery);
        Assert.Equal(100, sent.StatusCode);
        // Requests[1] is the command, because the status read was recorded first.
        var (request, body) = cloud.Requests[1];
        Assert.Equal("/v1.1/devices/LOCK01/commands", request.RequestUri!.AbsolutePath);
        Assert.Contains("\"command\":\"lock\"", body);
    }

    [Fact]
    public async Task ConnectionTest_ReportsDeviceCount_OrUnsyncedError()
    {
        var cloud = new FakeCloud();
        using var client = cloud.Client();

        var ok = await client.TestConnectionAsync();
        // statusCode 190 inside an HTTP 200 reply must give a failure with a device count of 0.
        cloud.Respond = (_, _) => FakeCloud.Json("""{"statusCode":190,"message":"error","body":{}}""");
        var unsynced = await client.TestConnectionAsync();
        cloud.Respond = (_, _) => FakeCloud.Json("{}", HttpStatusCode.Unauthorized);
        var unauthorized = await client.TestConnectionAsync();

        Assert.Equal((true, 5), (ok.Success, ok.DeviceCount));
        Assert.Equal((false, 0), (unsynced.Success, unsynced.DeviceCount));
        Assert.False(unauthorized.Success);
        // The unauthorized message must mention the token.
        Assert.Contains("トークン", unauthorized.Message);
    }

    [Fact]
    public async Task Unauthorized_ThrowsApiException_WithoutRetry()
    {
        var cloud = new FakeCloud { Respond = (_, _) => FakeCloud.Json("{}", HttpStatusCode.Unauthorized) };
        using var client = cloud.Client();

        var ex = await Assert.ThrowsAsync<SwitchBotApiException>(client.GetDevicesAsync);

        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        // Exactly one recorded request shows that the 401 was not retried.
        Assert.Single(cloud.Requests);
    }

    [Fact]
    public async Task ServerError_RetriesReads_ButSendsCommandOnce()
    {
        int calls = 0;
        var cloud = new FakeCloud
        {
            Respond = (_, _) => ++calls == 1 ? FakeCloud.Json("{}", HttpStatusCode.InternalServerError) : FakeCloud.Json(FakeCloud.DevicesJson)
        };
        using var client = cloud.Client();

        var result = await client.GetDevicesAsync();
        Assert.Equal(100, result.StatusCode);
        Assert.Equal(2, cloud.Requests.Count);

        // Resetting the counter makes the command meet the 500 first; a single recorded request
        // shows commands are not retried.
        calls = 0;
        cloud.Requests.Clear();
        var ex = await Assert.ThrowsAsync<SwitchBotApiException>(() =>
            client.SendCommandAsync("AC01", new CommandRequest { Command = "turnOn" }));
        Assert.Equal(HttpStatusCode.InternalServerError, ex.StatusCode);
        Assert.Single(cloud.Requests);
    }

    [Fact]
    public async Task DailyCallCount_IsSavedAndLoadedForToday()
    {
        var cloud = new FakeCloud();
        using (var client = cloud.Client())
        {
            await client.GetDevicesAsync();
            await client.GetDevicesAsync();
            Assert.Equal(2, client.ApiCallCount);
            // The count is written to the app data folder and then read back by a new client.
            client.SaveApiCallCount();
        }

        using var next = cloud.Client();
        next.LoadApiCallCount();
        Assert.Equal(2, next.ApiCallCount);

        // A saved count with a past date is dropped on load, so the next client starts from 0.
        File.WriteAllText(Path.Combine(Services.AppConstants.AppDataDir, "api_count.json"), """{"count":50,"date":"2020-01-01"}""");
        using var nextDay = cloud.Client();
        nextDay.LoadApiCallCount();
        Assert.Equal(0, nextDay.ApiCallCount);
    }
}
