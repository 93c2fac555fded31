/*
 * Wraps the device cloud's v1.1 REST endpoints, and every request goes through
 * SendAuthenticatedRequestAsync. That method signs the request, counts it toward a per-UTC-day
 * call counter and records the rate-limit headers from the reply. The device list and status reads
 * run inside ExecuteWithRetryAsync, which repeats attempts on network errors, timeouts and 5xx/429
 * replies, while a command send makes a single pass. ThrowIfHttpErrorAsync turns non-success HTTP
 * codes into SwitchBotApiException before any body is parsed. The call counter is guarded by one
 * lock and persisted through LoadApiCallCount and SaveApiCallCount, and the rate-limit figures sit
 * behind a second, separate lock.
 */
using SwitchBotWin.Helpers;
using SwitchBotWin.Models;
using SwitchBotWin.Models.Exceptions;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace SwitchBotWin.Services;

/// <summary>
/// SwitchBot API v1.1 HTTP通信サービス
/// </summary>
public class SwitchBotApiClient : Interfaces.ISwitchBotApiClient, IDisposable
{
    /// <summary>
    /// Owned by this instance and released in Dispose. Both constructors give it a 30-second
    /// timeout, which surfaces as TaskCanceledException, a case ShouldRetry treats as retryable.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _token;
    private readonly string _secret;
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("SWITCHBOT_API_BASE_URL") ?? "https://api.switch-bot.com";

    // JsonOptions は JsonOptionsProvider の共通インスタンスを参照
    private static readonly JsonSerializerOptions JsonOptions = JsonOptionsProvider.ApiOptions;

    public SwitchBotApiClient(string token, string secret)
    {
        _token = token;
        _secret = secret;
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(AppConstants.HttpTimeoutSeconds)
        };
    }

    // テスト用: HttpMessageHandler を注入できるコンストラクタ
    internal SwitchBotApiClient(string token, string secret, HttpMessageHandler handler)
    {
        _token = token;
        _secret = secret;
        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(AppConstants.HttpTimeoutSeconds)
        };
    }

    /// <summary>
    /// 認証ヘッダー付き共通送信処理 — GET/POST両対応
    /// </summary>
    private async Task<HttpResponseMessage> SendAuthenticatedRequestAsync(
        HttpMethod method, string endpoint, string? jsonBody = null)
    {
        // A fresh signature, timestamp and nonce are made on every call, so each retried attempt
        // is signed anew rather than reusing old headers.
        var (sign, timestamp, nonce) = AuthHelper.GenerateAuthHeaders(_token, _secret);

        // The request is disposed when this method returns, but the response is handed back, and
        // each caller disposes it with its own using.
        using var request = new HttpRequestMessage(method, BaseUrl + endpoint);
        request.Headers.Add("Authorization", _token);
        request.Headers.Add("sign", sign);
        request.Headers.Add("t", timestamp);
        request.Headers.Add("nonce", nonce);

        if (jsonBody != null)
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        // Counted before sending, so attempts that fail on the network or time out still count,
        // and every retry adds one more.
        IncrementApiCallCount();
        var response = await _httpClient.SendAsync(request);
        // Headers are read for any status, including error replies, before the caller runs
        // ThrowIfHttpErrorAsync.
        UpdateRateLimitFromHeaders(response);
        return response;
    }

    private int _apiCallCount;
    /// <summary>
    /// Starts as today's UTC date, and every day comparison uses UTC, so the count resets at UTC
    /// midnight rather than local midnight.
    /// </summary>
    private DateTime _apiCallCountDate = DateTime.UtcNow.Date;
    private readonly object _countLock = new();
    private static string CountFilePath =>
        Path.Combine(AppConstants.AppDataDir, "api_count.json");

    public int ApiCallCount
    {
        get
        {
            lock (_countLock)
            {
                // The day rolls over on read too, so after UTC midnight this returns 0 even before
                // any new call is made.
                if (DateTime.UtcNow.Date != _apiCallCountDate)
                {
                    _apiCallCount = 0;
                    _apiCallCountDate = DateTime.UtcNow.Date;
                }
                return _apiCallCount;
            }
        }
    }

    /// <summary>
    /// Initial figures that the first response carrying rate-limit headers replaces; a reply
    /// without those headers leaves the last values in place.
    /// </summary>
    private int _remainingApiCalls = AppConstants.DailyApiLimit;
    private int _dailyApiLimit = AppConstants.DailyApiLimit;
    private readonly object _rateLimitLock = new();

    public int RemainingApiCalls { get { lock (_rateLimitLock) return _remainingApiCalls; } }
    public int DailyApiLimit     { get { lock (_rateLimitLock) return _dailyApiLimit; } }

    /// <summary>
    /// Restores today's count from the file, and a count saved on an earlier UTC day is discarded.
    /// Read and parse failures are swallowed. Since fields are assigned only after every read
    /// succeeds, a failure leaves them unchanged. The file read happens while _countLock is held.
    /// </summary>
    public void LoadApiCallCount()
    {
        lock (_countLock)
        {
            try
            {
                if (!File.Exists(CountFilePath)) return;
                // FileHelper 共通 retry を使用
                var json = FileHelper.ExecuteWithFileRetry(() => File.ReadAllText(CountFilePath, Encoding.UTF8));
                var doc  = JsonSerializer.Deserialize<JsonElement>(json);
                var date = DateTime.Parse(doc.GetProperty("date").GetString()!).Date;
                if (date == DateTime.UtcNow.Date)
                {
                    _apiCallCount     = doc.GetProperty("count").GetInt32();
                    _apiCallCountDate = date;
                }
                else { _apiCallCount = 0; _apiCallCountDate = DateTime.UtcNow.Date; }
            }
            catch { }
        }
    }

    /// <summary>
    /// A body that parses to null throws InvalidOperationException, which ShouldRetry does not
    /// accept, so it is not retried.
    /// </summary>
    public async Task<DeviceListResponse> GetDevicesAsync()
    {
        return await ExecuteWithRetryAsync(async () =>
        {
            using var response = await SendAuthenticatedRequestAsync(HttpMethod.Get, "/v1.1/devices");
            await ThrowIfHttpErrorAsync(response);

            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<DeviceListResponse>(json, JsonOptions)
                   ?? throw new InvalidOperationException("APIレスポンスの解析に失敗しました。");
        });
    }

    /// <summary>
    /// Not wrapped in ExecuteWithRetryAsync, so any failure goes straight to the caller and the
    /// command is sent at most once per call.
    /// </summary>
    public async Task<ApiResponse> SendCommandAsync(string deviceId, CommandRequest command)
    {
        var jsonBody = JsonSerializer.Serialize(command, JsonOptions);
        using var response = await SendAuthenticatedRequestAsync(HttpMethod.Post, $"/v1.1/devices/{deviceId}/commands", jsonBody);
        await ThrowIfHttpErrorAsync(response);

        var responseJson = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<ApiResponse>(responseJson, JsonOptions)
               ?? throw new InvalidOperationException("APIレスポンスの解析に失敗しました。");
    }

    /// <summary>
    /// Copies the count and date under the lock and writes outside it, so file I/O never blocks
    /// IncrementApiCallCount. The file holds count and a yyyy-MM-dd date, the shape
    /// LoadApiCallCount reads. Write failures are swallowed.
    /// </summary>
    public void SaveApiCallCount()
    {
        try
        {
            int count; DateTime date;
            lock (_countLock) { count = _apiCallCount; date = _apiCallCountDate; }
            var json = JsonSerializer.Serialize(new { count, date = date.ToString("yyyy-MM-dd") });
            // FileHelper に統一
            FileHelper.WriteAtomically(CountFilePath, json);
        }
        catch { }
    }

    private void UpdateRateLimitFromHeaders(HttpResponseMessage response)
    {
        lock (_rateLimitLock)
        {
            // Only the first header value is used, and a missing or non-integer header leaves the
            // stored figure unchanged.
            if (response.Headers.TryGetValues("X-Rate-Limit-Remaining", out var remaining)
                && int.TryParse(remaining.FirstOrDefault(), out var r))
                _remainingApiCalls = r;
            if (response.Headers.TryGetValues("X-Rate-Limit-Limit", out var limit)
                && int.TryParse(limit.FirstOrDefault(), out var l))
                _dailyApiLimit = l;
        }
    }

    /// <summary>
    /// Applies the same UTC rollover as ApiCallCount before incrementing, so the first call of a
    /// new day yields 1.
    /// </summary>
    private void IncrementApiCallCount()
    {
        lock (_countLock)
        {
            if (DateTime.UtcNow.Date != _apiCallCountDate)
            {
                _apiCallCount     = 0;
                _apiCallCountDate = DateTime.UtcNow.Date;
            }
            _apiCallCount++;
        }
    }

    public async Task<DeviceStatusResponse> GetDeviceStatusAsync(string deviceId)
    {
        return await ExecuteWithRetryAsync(async () =>
        {
            using var response = await SendAuthenticatedRequestAsync(HttpMethod.Get, $"/v1.1/devices/{deviceId}/status");
            await ThrowIfHttpErrorAsync(response);

            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<DeviceStatusResponse>(json, JsonOptions)
                   ?? throw new InvalidOperationException("APIレスポンスの解析に失敗しました。");
        });
    }

    /// <summary>
    /// Uses the device list call as a probe. Body status 100 sums both lists, so 3 devices and 2
    /// remotes give 5. Status 190 and any other code return failure with count 0. API, network and
    /// timeout exceptions become failure messages, while other exceptions, such as the parse
    /// failure, still propagate.
    /// </summary>
    public async Task<(bool Success, string Message, int DeviceCount)> TestConnectionAsync()
    {
        try
        {
            var result = await GetDevicesAsync();
            if (result.StatusCode == 100)
            {
                var count = (result.Body?.DeviceList?.Count ?? 0) +
                            (result.Body?.InfraredRemoteList?.Count ?? 0);
                return (true, $"接続成功（デバイス{count}台検出）", count);
            }
            else if (result.StatusCode == 190)
            {
                return (false, "デバイスの状態が同期されていません。SwitchBotアプリで確認してください。", 0);
            }
            else
            {
                return (false, $"API エラー: {result.Message}", 0);
            }
        }
        catch (SwitchBotApiException ex)
        {
            return (false, ex.Message, 0);
        }
        catch (HttpRequestException)
        {
            return (false, "通信に失敗しました。ネットワーク接続を確認してください。", 0);
        }
        catch (TaskCanceledException)
        {
            return (false, "通信がタイムアウトしました。ネットワーク接続を確認してください。", 0);
        }
    }

    /// <summary>
    /// Reads the body only on failure. 401, 429 and 500 get fixed messages, and any other error
    /// yields one with the numeric code and raw body, for example 404 followed by the body text.
    /// The status travels in the exception so ShouldRetry can inspect it.
    /// </summary>
    private static async Task ThrowIfHttpErrorAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
            return;

        var responseBody = await response.Content.ReadAsStringAsync();
        var message = response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized =>
                "トークンまたはシークレットキーが無効です。設定を確認してください。",
            System.Net.HttpStatusCode.TooManyRequests =>
                "API呼び出し上限（10,000回/日）に達しました。明日まで待ってください。",
            System.Net.HttpStatusCode.InternalServerError =>
                "SwitchBot サーバーエラーが発生しました。",
            _ => $"HTTPエラー ({(int)response.StatusCode}): {responseBody}"
        };
        throw new SwitchBotApiException(message, response.StatusCode);
    }

    /// <summary>
    /// Trace with maxRetries 3. Attempt 1 fails, retryCount becomes 1 and it waits 1 s; attempt 2
    /// fails, 2 and 2 s; attempt 3 fails, 3 and 4 s. Attempt 4's failure passes the filter no
    /// longer and propagates. That gives at most four attempts and seven seconds of waiting.
    /// </summary>
    private static async Task<T> ExecuteWithRetryAsync<T>(Func<Task<T>> action, int maxRetries = AppConstants.ApiMaxRetries)
    {
        int retryCount = 0;
        while (true)
        {
            try
            {
                return await action();
            }
            catch (Exception ex) when (ShouldRetry(ex, retryCount, maxRetries))
            {
                retryCount++;
                // Exponential backoff: 1s, 2s, 4s
                await Task.Delay((int)Math.Pow(2, retryCount - 1) * 1000);
            }
        }
    }

    /// <summary>
    /// Evaluated in the exception filter before retryCount is incremented, so currentRetry is the
    /// number of retries already made.
    /// </summary>
    private static bool ShouldRetry(Exception ex, int currentRetry, int maxRetries)
    {
        if (currentRetry >= maxRetries) return false;

        // ネットワークエラーまたはタイムアウトの場合リトライを許可
        if (ex is HttpRequestException || ex is TaskCanceledException) return true;

        // APIステータスコードが 500/502/503/504 または 429 の場合のみリトライを許可
        if (ex is SwitchBotApiException sbEx)
        {
            return sbEx.StatusCode == System.Net.HttpStatusCode.InternalServerError ||
                   sbEx.StatusCode == System.Net.HttpStatusCode.BadGateway ||
                   sbEx.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
                   sbEx.StatusCode == System.Net.HttpStatusCode.GatewayTimeout ||
                   sbEx.StatusCode == System.Net.HttpStatusCode.TooManyRequests;
        }

        return false;
    }

    public void Dispose()
    {
        _httpClient.Dispose();
        GC.SuppressFinalize(this);
    }
}
