/*
 * Figures for the stats dialog: API calls used and remaining against the daily limit, and the
 * infrared remotes with their count.
 */
using System.Collections.ObjectModel;
using SwitchBotWin.Models;

namespace SwitchBotWin.ViewModels;

public class StatsDialogViewModel
{
    public int RemainingApiCalls { get; }
    public int DailyApiLimit { get; }
    public int UsedApiCalls => Math.Max(0, DailyApiLimit - RemainingApiCalls);
    public double UsagePercent => DailyApiLimit > 0 ? UsedApiCalls * 100.0 / DailyApiLimit : 0;
    public ObservableCollection<InfraredRemoteDevice> Devices { get; }
    public int DeviceCount => Devices.Count;

    public StatsDialogViewModel(int remainingApiCalls, int dailyApiLimit, ObservableCollection<InfraredRemoteDevice> devices)
    {
        RemainingApiCalls = remainingApiCalls;
        DailyApiLimit = dailyApiLimit;
        Devices = devices;
    }
}
