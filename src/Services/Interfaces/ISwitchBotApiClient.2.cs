using SwitchBotWin.Models;

namespace SwitchBotWin.Services.Interfaces;

/// <summary>
/// SwitchBot API クライアントのインターフェース
/// </summary>
public interface ISwitchBotApiClient
{
    int ApiCallCount { get; }
    int RemainingApiCalls { get; }
    int DailyApiLimit { get; }

    Task<DeviceListResponse?> GetDevicesAsync();
    Task<ApiResponse> SendCommandAsync(string deviceId, CommandRequest command);
    Task<DeviceStatusResponse?> GetDeviceStatusAsync(string deviceId);
    Task<(bool Success, string Message, int Code)> TestConnectionAsync();
    void LoadApiCallCount();
    void SaveApiCallCount();
}
