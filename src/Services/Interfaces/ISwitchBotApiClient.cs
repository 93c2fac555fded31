/*
 * Declares the cloud client contract: device listing, commands, status reads, connection tests,
 * and loading and saving the API call count.
 */
using SwitchBotWin.Models;

namespace SwitchBotWin.Services.Interfaces;

public interface ISwitchBotApiClient
{
    int ApiCallCount { get; }
    int RemainingApiCalls { get; }
    int DailyApiLimit { get; }

    Task<DeviceListResponse?> GetDevicesAsync();
    Task<ApiResponse?> SendCommandAsync(string deviceId, CommandRequest command);
    Task<DeviceStatusResponse?> GetDeviceStatusAsync(string deviceId);
    /// <summary>
    /// Reports the outcome as a success flag, message and device count instead of a nullable
    /// response object.
    /// </summary>
    Task<(bool Success, string Message, int DeviceCount)> TestConnectionAsync();
    void LoadApiCallCount();
    void SaveApiCallCount();
}
