/*
 * Tests the view models using the same fake cloud and per-test app data. RemoteAsync refreshes
 * devices, picks one remote and switches the cloud to an empty success reply, so sends succeed
 * until a test scripts a failure. The air conditioner test checks that the sent setAll parameter,
 * the status callback, the AcStatusUpdated event and the stored last state all agree. The
 * remaining tests cover generic remote buttons, settings validation against a fake
 * ISettingsManager, and API usage figures.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using SwitchBotWin.Models;
using SwitchBotWin.Models.Enums;
using SwitchBotWin.Services;
using SwitchBotWin.Services.Interfaces;
using SwitchBotWin.ViewModels;
using Xunit;

namespace SwitchBotWin.Tests;

public class ViewModelTests : AppDataTest
{
    private static async Task<(FakeCloud Cloud, DeviceManager Devices, InfraredRemoteDevice Remote)> RemoteAsync(string id)
    {
        var (cloud, devices) = await RefreshedAsync();
        var remote = devices.LoadFromCache().Single(d => d.DeviceId == id);
        cloud.Respond = (_, _) => FakeCloud.Json("""{"statusCode":100,"message":"success","body":{}}""");
        return (cloud, devices, remote);
    }

    [Fact]
    public async Task AirConditioner_SendSettings_SendsSetAll_AndKeepsLastState()
    {
        var (cloud, devices, remote) = await RemoteAsync("AC01");
        string? status = null;
        // The callback captures the status message the view model reports.
        var vm = new AirConditionerViewModel(remote, cloud.Client(), devices, s => status = s);
        DeviceLastState? raised = null;
        devices.AcStatusUpdated += state => raised = state;
        vm.SelectedMode = AcMode.Heat;
        vm.SelectedFanSpeed = FanSpeed.High;
        // Raises the temperature one step from its start value; the asserts read vm.Temperature
        // rather than a fixed number.
        vm.IncreaseTemperatureCommand.Execute(null);

        // Casting to IAsyncRelayCommand lets the test await the send rather than start it and move
        // on.
        await ((IAsyncRelayCommand)vm.SendSettingsCommand).ExecuteAsync(null);

        // The parameter is the temperature, the mode and fan as integers, then on.
        Assert.Contains($"\"parameter\":\"{vm.Temperature},{(int)AcMode.Heat},{(int)FanSpeed.High},on\"", cloud.Requests.Last().Body);
        Assert.True(vm.IsPowerOn);
        Assert.Equal("✓ 送信成功", status);
        Assert.NotNull(raised);
        Assert.Equal($"暖房   {vm.Temperature}℃   強", AcStatusHelper.FormatStatus(devices.GetLatestAcStatus()!));
        // A view model built on a reloaded remote, with no status callback, picks up the last sent
        // temperature and mode.
        var reopened = new AirConditionerViewModel(new DeviceManager(cloud.Client()).LoadFromCache()[0], cloud.Client(), devices);
        Assert.Equal(vm.Temperature, reopened.Temperature);
        Assert.Equal(AcMode.Heat, reopened.SelectedMode);
    }

    [Fact]
    public async Task GenericRemote_SendsButtonCommand_AndReportsRejection()
    {
        var (cloud, _, remote) = await RemoteAsync("SPK01");
        var vm = new GenericRemoteViewModel(remote, cloud.Client(), GenericRemoteViewModel.SpeakerCommands);
        var command = (IAsyncRelayCommand<object>)vm.SendDefinedCommandCommand;

        await command.ExecuteAsync("volumeAdd");
        Assert.Contains("\"command\":\"volumeAdd\"", cloud.Requests.Last().Body);

        // A 161 reply is shown as ✗ with the reply's message in StatusMessage.
        cloud.Respond = (_, _) => FakeCloud.Json("""{"statusCode":161,"message":"offline","body":{}}""");
        await command.ExecuteAsync("turnOff");
        Assert.Equal("✗ エラー: offline", vm.StatusMessage);
    }

    /// <summary>
    /// The constructor flag decides whether Save succeeds. Saved starts with the OLD pair so that
    /// Load has something to return.
    /// </summary>
    private sealed class FakeSettings(bool saves) : ISettingsManager
    {
        public (string Token, string Secret)? Saved { get; private set; } = ("OLD", "OLDSECRET");
        public bool Save(string token, string secret)
        {
            if (saves) Saved = (token, secret);
            return saves;
        }
        public (string Token, string Secret)? Load() => Saved;
    }

    [Fact]
    public void Settings_LoadsSaved_RefusesEmpty_ReportsFailedSave_ClosesOnSave()
    {
        bool? closed = null;
        var failing = new SettingsViewModel(new FakeSettings(false)) { CloseAction = r => closed = r };
        Assert.Equal("OLD", failing.Token);
        // A secret made only of whitespace is treated as missing, so the save is refused with an
        // input message.
        failing.Secret = " ";
        failing.SaveCommand.Execute(null);
        Assert.Equal("✗ トークンとシークレットを入力してください", failing.StatusMessage);
        failing.Secret = "S";
        // With valid input the save reaches the fake, which returns false. The failure message is
        // shown and CloseAction is not called, so closed stays null.
        failing.SaveCommand.Execute(null);
        Assert.Equal("✗ 設定の保存に失敗しました", failing.StatusMessage);
        Assert.Null(closed);

        var settings = new FakeSettings(true);
        var vm = new SettingsViewModel(settings) { CloseAction = r => closed = r, Token = "T", Secret = "S" };
        // A successful save closes the dialog with true and stores the entered pair.
        vm.SaveCommand.Execute(null);
        Assert.True(closed);
        Assert.Equal(("T", "S"), settings.Saved);
    }

    [Fact]
    public void Stats_UsedCallsAreLimitLessRemaining()
    {
        var remotes = new ObservableCollection<InfraredRemoteDevice> { new() { DeviceId = "AC01" } };
        // 9000 remaining of 10000 gives 1000 used and 10.0 percent, and the single remote gives a
        // device count of 1.
        var vm = new StatsDialogViewModel(9000, 10000, remotes);

        Assert.Equal(1000, vm.UsedApiCalls);
        Assert.Equal(10.0, vm.UsagePercent);
        Assert.Equal(1, vm.DeviceCount);
    }
}
