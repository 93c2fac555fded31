// Test helpers: a fake cloud handler for the program's SwitchBotApiClient, and a fresh app-data
// folder per test (tests run one at a time, since AppConstants.AppDataDir is shared).
using System.Net;
using System.Text;
using SwitchBotWin.Services;
using SwitchBotWin.Services.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwitchBotWin.Tests;

/// <summary>
/// Logs every request with its body read as a string and answers with the current Respond delegate.
/// </summary>
public sealed class FakeCloud : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = new();
    /// <summary>
    /// Tests replace Respond to script the next replies; by default it returns the device list.
    /// </summary>
    public Func<HttpRequestMessage, string?, HttpResponseMessage> Respond { get; set; } = (_, _) => Json(DevicesJson);

    /// <summary>
    /// Two physical devices and three IR remotes, all on HUB01. The tests rely on these IDs and
    /// this order.
    /// </summary>
    public const string DevicesJson = """
        {"statusCode":100,"message":"success","body":{
          "deviceList":[{"deviceId":"METER01","deviceName":"温湿度計","deviceType":"Meter","hubDeviceId":"HUB01"},
                        {"deviceId":"LOCK01","deviceName":"玄関","deviceType":"Smart Lock","hubDeviceId":"HUB01"}],
          "infraredRemoteList":[{"deviceId":"AC01","deviceName":"エアコン","remoteType":"Air Conditioner","hubDeviceId":"HUB01"},
                                {"deviceId":"TV01","deviceName":"テレビ","remoteType":"TV","hubDeviceId":"HUB01"},
                                {"deviceId":"SPK01","deviceName":"スピーカー","remoteType":"Speaker","hubDeviceId":"HUB01"}]}}
        """;

    /// <summary>
    /// Wraps JSON in a UTF-8 response that carries rate-limit headers, 9990 remaining of 10000.
    /// </summary>
    public static HttpResponseMessage Json(string json, HttpStatusCode code = HttpStatusCode.OK)
    {
        var response = new HttpResponseMessage(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        response.Headers.Add("X-Rate-Limit-Remaining", "9990");
        response.Headers.Add("X-Rate-Limit-Limit", "10000");
        return response;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before Respond runs, so both the log and the delegate see it; a request
        // with no content is logged with a null body.
        var body = request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, body));
        return Respond(request, body);
    }

    /// <summary>
    /// Each call builds a new client on this same handler, so all clients share one request log and
    /// one Respond.
    /// </summary>
    public SwitchBotApiClient Client() => new("TOKEN", "SECRET", this);
}

public abstract class AppDataTest
{
    protected AppDataTest()
    {
        // A new GUID names each test's folder, so data one test writes under the app-data folder
        // is not seen by another.
        var dir = Path.Combine(Path.GetTempPath(), "switchbotwin-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        AppConstants.SetAppDataDirForTest(dir);
        // Replaces the shared sound service so that sending commands plays nothing.
        SoundService.Instance = new SilentSound();
    }

    /// <summary>A device manager refreshed from a fake cloud holding FakeCloud.DevicesJson.</summary>
    protected static async Task<(FakeCloud Cloud, DeviceManager Devices)> RefreshedAsync()
    {
        var cloud = new FakeCloud();
        var devices = new DeviceManager(cloud.Client());
        // The refresh uses whatever Respond is set on the new cloud, which is the default
        // DevicesJson reply.
        await devices.RefreshFromApiAsync();
        return (cloud, devices);
    }

    private sealed class SilentSound : ISoundService
    {
        public void PlayCommandSound() { }
    }
}
