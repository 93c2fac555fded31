using System.IO;
using System.Text.Json;
using System.Net.Http;
using SwitchBotWin.Models;
using SwitchBotWin.Models.Exceptions;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.Services;

/// <summary>
/// SwitchBot API v1.1 クライアント
/// </summary>
public class SwitchBotApiClient : ISwitchBotApiClient, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly string _token;
    private readonly string _secret;
    private const string BaseUrl = "https://api.switch-bot.com";
    private int _apiCallCount;
    private int _remainingApiCalls = 10000;
    private int _dailyApiLimit = 10000;
    private readonly object _rateLimitLock = new();
    private DateTime _apiCallCountDate = DateTime.UtcNow.Date;
    private readonly object _countLock = new();

    /// <summary>
    /// 本日の残りAPI呼び出し回数
    /// </summary>
    public int RemainingApiCalls
    {
        get
        {
            lock (_rateLimitLock)
            {
                return _remainingApiCalls;
            }
        }
    }

    /// <summary>
    /// 本日の総API呼び出し上限
    /// </summary>
    public int DailyApiLimit
    {
        get
        {
            lock (_rateLimitLock)
            {
                return _dailyApiLimit;
            }
        }
    }

    private static string CountFilePath => Path.Combine(AppConstants.AppDataDir, "api_count.json");

    /// <summary>
    /// 本日のAPI呼び出し回数を取得（日付が変わればリセット）
    /// </summary>
    public int ApiCallCount
    {
        get
        {
            lock (_countLock)
            {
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
    /// API呼び出し回数をファイルから読み込み
    /// </summary>
    public void LoadApiCallCount()
    {
        lock (_countLock)
        {
            try
            {
                if (!File.Exists(CountFilePath)) return;
                var json = FileHelper.ExecuteWithFileRetry(() => File.ReadAllText(CountFilePath, System.Text.Encoding.UTF8));
                var doc = JsonSerializer.Deserialize<JsonElement>(json);
                var savedDate = DateTime.Parse(doc.GetProperty("date").GetString()!).Date;
                if (savedDate == DateTime.UtcNow.Date)
                {
                    _apiCallCount = doc.GetProperty("count").GetInt32();
                    _apiCallCountDate = savedDate;
                }
                else
                {
                    _apiCallCount = 0;
                    _apiCallCountDate = DateTime.UtcNow.Date;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// API呼び出し回数をファイルに保存（アトミック書き込み使用）
    /// </summary>
    public void SaveApiCallCount()
    {
        try
        {
            int count;
            DateTime date;
            lock (_countLock)
            {
                count = _apiCallCount;
                date = _apiCallCountDate;
            }
            var json = JsonSerializer.Serialize(new { count, date = date.ToString("yyyy-MM-dd") });
            FileHelper.WriteAtomically(CountFilePath, json);
        }
        catch { }
    }

    public SwitchBotApiClient(string token, string secret)
    {
        _token = token;
        _secret = secret;
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// テスト用コンストラクタ — HttpMessageHandler を差し替え可能（本番経路では使わない）
    /// </summary>
    internal SwitchBotApiClient(string token, string secret, HttpMessageHandler handler)
    {
        _token = token;
        _secret = secret;
        _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// 認証付きリクエストを送信
    /// </summary>
    private async Task<HttpResponseMessage> SendAuthenticatedRequestAsync(
        HttpMethod method, string endpoint, string? jsonBody = null)
    {
        var (sign, timestamp, nonce) = AuthHelper.GenerateAuthHeaders(_token, _secret);

        // HttpRequestMessage は IDisposable → using で確実に破棄する
        using var request = new HttpRequestMessage(method, BaseUrl + endpoint);
        request.Headers.Add("Authorization", _token);
        request.Headers.Add("sign", sign);
        request.Headers.Add("t", timestamp);
        request.Headers.Add("nonce", nonce);

        if (jsonBody != null)
        {
            request.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");
        }

        IncrementApiCallCount();
        var response = await _httpClient.SendAsync(request);
        UpdateRateLimitFromHeaders(response);
        return response;
    }

    private void UpdateRateLimitFromHeaders(HttpResponseMessage response)
    {
        lock (_rateLimitLock)
        {
            if (response.Headers.TryGetValues("X-Rate-Limit-Remaining", out var remVals) &&
                int.TryParse(remVals.FirstOrDefault(), out var rem))
            {
                _remainingApiCalls = rem;
            }
            if (response.Headers.TryGetValues("X-Rate-Limit-Limit", out var limVals) &&
                int.TryParse(limVals.FirstOrDefault(), out var lim))
            {
                _dailyApiLimit = lim;
            }
        }
    }

    private void IncrementApiCallCount()
    {
        lock (_countLock)
        {
            if (DateTime.UtcNow.Date != _apiCallCountDate)
            {
                _apiCallCount = 0;
                _apiCallCountDate = DateTime.UtcNow.Date;
            }
            _apiCallCount++;
        }
    }

    /// <summary>
    /// デバイス一覧を取得
    /// </summary>
    public async Task<DeviceListResponse> GetDevicesAsync()
    {
        return await ExecuteWithRetryAsync(async () =>
        {
            using var response = await SendAuthenticatedRequestAsync(
                HttpMethod.Get, "/v1.1/devices");
            await ThrowIfHttpErrorAsync(response);
            var json = await response.Content.ReadAsStringAsync();

            return JsonSerializer.Deserialize<DeviceListResponse>(json, JsonOptions)
                ?? throw new InvalidOperationException("APIレスポンスの解析に失敗しました。");
        });
    }

    /// <summary>
    /// デバイスにコマンドを送信
    /// </summary>
    public async Task<ApiResponse> SendCommandAsync(string deviceId, CommandRequest command)
    {
        var jsonBody = JsonSerializer.Serialize(command, JsonOptions);

        return await ExecuteWithRetryAsync(async () =>
        {
            using var response = await SendAuthenticatedRequestAsync(
                HttpMethod.Post, $"/v1.1/devices/{deviceId}/commands", jsonBody);
            await ThrowIfHttpErrorAsync(response);
            var json = await response.Content.ReadAsStringAsync();

            return JsonSerializer.Deserialize<ApiResponse>(json, JsonOptions)
                ?? throw new InvalidOperationException("APIレスポンスの解析に失敗しました。");
        });
    }

    /// <summary>
    /// デバイスの現在のステータスを取得
    /// </summary>
    public async Task<DeviceStatusResponse> GetDeviceStatusAsync(string deviceId)
    {
        return await ExecuteWithRetryAsync(async () =>
        {
            using var response = await SendAuthenticatedRequestAsync(
                HttpMethod.Get, $"/v1.1/devices/{deviceId}/status");
            await ThrowIfHttpErrorAsync(response);
            var json = await response.Content.ReadAsStringAsync();

            return JsonSerializer.Deserialize<DeviceStatusResponse>(json, JsonOptions)
                ?? throw new InvalidOperationException("APIレスポンスの解析に失敗しました。");
        });
    }

    /// <summary>
    /// 接続テスト（デバイス一覧取得を試行）
    /// </summary>
    public async Task<(bool success, string message, int deviceCount)> TestConnectionAsync()
    {
        try
        {
            var result = await GetDevicesAsync();
            if (result.StatusCode == 100)
            {
                var count = (result.Body?.DeviceList?.Count ?? 0)
                           + (result.Body?.InfraredRemoteList?.Count ?? 0);
                return (true, $"接続成功（デバイス{count}台検出）", count);
            }
            else if (result.StatusCode == 190)
            {
                return (false, "デバイスの状態が同期されていません。SwitchBotアプリで確認してください。", 0);
            }
            return (false, $"API エラー: {result.Message}", 0);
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
    /// HTTPエラーを適切な例外に変換
    /// </summary>
    private static async Task ThrowIfHttpErrorAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;

        var content = await response.Content.ReadAsStringAsync();
        var message = response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized =>
                "トークンまたはシークレットキーが無効です。設定を確認してください。",
            System.Net.HttpStatusCode.TooManyRequests =>
                "API呼び出し上限（10,000回/日）に達しました。明日まで待ってください。",
            System.Net.HttpStatusCode.InternalServerError =>
                "SwitchBot サーバーエラーが発生しました。",
            _ => $"HTTPエラー ({(int)response.StatusCode}): {content}"
        };

        throw new SwitchBotApiException(message, response.StatusCode);
    }

    /// <summary>
    /// 指数バックオフ付きリトライラッパー
    /// </summary>
    private static async Task<T> ExecuteWithRetryAsync<T>(
        Func<Task<T>> action, int maxRetries = 3)
    {
        var retryCount = 0;
        while (true)
        {
            try
            {
                return await action();
            }
            catch (Exception ex) when (ShouldRetry(ex, retryCount, maxRetries))
            {
                retryCount++;
                // 指数バックオフ: 1s → 2s → 4s
                var delay = (int)Math.Pow(2, retryCount - 1) * 1000;
                await Task.Delay(delay);
            }
        }
    }

    private static bool ShouldRetry(Exception ex, int currentRetry, int maxRetries)
    {
        if (currentRetry >= maxRetries) return false;

        return ex switch
        {
            HttpRequestException => true,
            TaskCanceledException => true,
            SwitchBotApiException api =>
                api.StatusCode == System.Net.HttpStatusCode.InternalServerError ||
                api.StatusCode == System.Net.HttpStatusCode.BadGateway ||
                api.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
                api.StatusCode == System.Net.HttpStatusCode.GatewayTimeout ||
                api.StatusCode == System.Net.HttpStatusCode.TooManyRequests,
            _ => false
        };
    }

    public void Dispose()
    {
        _httpClient.Dispose();
        GC.SuppressFinalize(this); // Dispose Pattern: ファイナライザ抑制
    }

    private static readonly JsonSerializerOptions JsonOptions = JsonOptionsProvider.ApiOptions;
}
