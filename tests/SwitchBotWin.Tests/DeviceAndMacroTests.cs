/*
 * Exercises the device and macro services end to end against FakeCloud. Most tests start from
 * RefreshedAsync, which fills a DeviceManager from FakeCloud.DevicesJson. They then replace
 * cloud.Respond to script later replies and inspect cloud.Requests for what was sent. Storage is
 * checked by building a second DeviceManager or MacroManager and reading back what the first one
 * wrote, which works because AppDataTest gives each test its own app-data folder. The other tests
 * cover how status replies set SwitchBotDevice sensor flags, the filter labels, the paths that
 * stop a macro run, and how WindowStateManager repairs bad sizes.
 */
using SwitchBotWin.Helpers;
using SwitchBotWin.Models;
using SwitchBotWin.Models.Enums;
using SwitchBotWin.Services;
using SwitchBotWin.ViewModels;
using Xunit;

namespace SwitchBotWin.Tests;

public class DeviceAndMacroTests : AppDataTest
{
    [Fact]
    public async Task Refresh_FillsCache_ThatANewManagerLoads()
    {
        // Only the cloud is kept; the refreshed manager is set aside to show that its data
        // outlives the instance.
        var (cloud, _) = await RefreshedAsync();

        // The second manager never calls RefreshFromApiAsync, so what it returns comes from what
        // the first refresh stored. The remotes keep the DevicesJson order AC01, TV01, SPK01, and
        // the physical devices come from deviceList.
        var reloaded = new DeviceManager(cloud.Client());
        Assert.Equal(new[] { "AC01", "TV01", "SPK01" }, reloaded.LoadFromCache().Select(d => d.DeviceId));
        Assert.Equal(new[] { "METER01", "LOCK01" }, reloaded.GetPhysicalDevicesFromCache().Select(d => d.DeviceId));
        // The refresh timestamp is read back as well.
        Assert.NotNull(reloaded.GetLastUpdated());
    }

    [Fact]
    public async Task Refresh_FailedOrMalformedReply_Throws_AndKeepsCache()
    {
        var (cloud, devices) = await RefreshedAsync();

        // Status code 190 instead of the success code 100 makes the refresh throw.
        cloud.Respond = (_, _) => FakeCloud.Json("""{"statusCode":190,"message":"bad","body":null}""");
        await Assert.ThrowsAsync<InvalidOperationException>(devices.RefreshFromApiAsync);
        // A success reply whose infraredRemoteList repeats device ID A is rejected as malformed,
        // also with InvalidOperationException.
        cloud.Respond = (_, _) => FakeCloud.Json("""{"statusCode":100,"message":"success","body":{"deviceList":[],"infraredRemoteList":[{"deviceId":"A","remoteType":"TV"},{"deviceId":"A","remoteType":"TV"}]}}""");
        await Assert.ThrowsAsync<InvalidOperationException>(devices.RefreshFromApiAsync);

        // Neither failed refresh replaced the stored list, so the three remotes from the first
        // refresh remain.
        Assert.Equal(3, new DeviceManager(cloud.Client()).LoadFromCache().Count);
    }

    [Fact]
    public async Task PhysicalStatus_ConfirmsOptionalMeter_AndRefreshKeepsIt()
    {
        // Uses a bare device and client with no refresh, to test only how status replies change a
        // device's sensor flags.
        var cloud = new FakeCloud();
        using var client = cloud.Client();
        var hub = new SwitchBotDevice { DeviceId = "HUB01", DeviceType = "Hub Mini2" };
        // A hub type is not a data device by its type alone.
        Assert.False(hub.IsDataDevice);

        // A reply that reports offline alongside a temperature does not make the hub count as a
        // meter.
        cloud.Respond = (_, _) => FakeCloud.Json("""{"statusCode":100,"message":"success","body":{"onlineStatus":"offline","temperature":21.5}}""");
        hub.ObserveSensorStatus((await client.GetDeviceStatusAsync("HUB01")).Body!);
        Assert.False(hub.IsMeter);
        // This reply has a temperature and no onlineStatus. It is the observation that lets the
        // hub count as a data device, as the inherit step below shows.
        cloud.Respond = (_, _) => FakeCloud.Json("""{"statusCode":100,"message":"success","body":{"temperature":21.5}}""");
        var status = (await client.GetDeviceStatusAsync("HUB01")).Body!;
        hub.ObserveSensorStatus(status);

        // The refreshed record has the same ID but a different type string.
        // InheritSensorCapabilities carries the capability learned on the old record over to it,
        // so replacing the record does not lose that capability.
        var refreshed = new SwitchBotDevice { DeviceId = "HUB01", DeviceType = "Hub Mini Matter Enabled" };
        refreshed.InheritSensorCapabilities(hub);
        Assert.True(refreshed.IsDataDevice);
        // 21.5 is shown with one decimal and a °C suffix.
        Assert.Equal("21.5°C", SensorDisplayHelper.FormatTemperature(status.Temperature!.Value));
    }

    [Fact]
    public async Task Filter_TypesFollowDevices_AndSelectOneKind()
    {
        var (_, devices) = await RefreshedAsync();
        var ir = devices.LoadFromCache();
        var physical = devices.GetPhysicalDevicesFromCache();
        var filter = new DeviceFilterService();

        // Labels follow the kinds present: the first label, then one per remote type and physical
        // type in cache order, and the macro label last because hasMacros is true.
        Assert.Equal(new[] { "全て", "エアコン", "テレビ", "スピーカー", "温湿度計", "ロック", "マクロ" },
            filter.RebuildFilterTypes(ir, physical, hasMacros: true));

        // The first label keeps every IR remote and splits the physical devices into sensors (the
        // meter) and controllable devices (the lock).
        filter.FilterDevices("全て", ir, physical, out var allIr, out var sensors, out var control);
        Assert.Equal(3, allIr.Count());
        Assert.Equal("METER01", sensors.Single().DeviceId);
        Assert.Equal("LOCK01", control.Single().DeviceId);

        // A remote-type label keeps only the matching remote and drops every physical device.
        filter.FilterDevices("テレビ", ir, physical, out var tvIr, out sensors, out control);
        Assert.Equal("TV01", tvIr.Single().DeviceId);
        Assert.Empty(sensors);
        Assert.Empty(control);

        // The macro label selects no IR remotes; the physical outputs are not checked.
        filter.FilterDevices("マクロ", ir, physical, out var noIr, out _, out _);
        Assert.Empty(noIr);
    }

    [Fact]
    public async Task SavedDeviceAndCategoryOrder_SurviveRestart()
    {
        var (cloud, devices) = await RefreshedAsync();
        // The saved order names only two of the three remotes.
        devices.SaveDeviceOrder("remotes", new List<string> { "SPK01", "AC01" });
        var layout = new DashboardLayoutViewModel(devices, () => { });
        // The second call passes a target index past the end of the five categories, so the order
        // asserted below also fixes how an out-of-range move is handled.
        layout.MoveCategory(0, 2);
        layout.MoveCategory(0, 9);

        var reloaded = new DeviceManager(cloud.Client());
        var remotes = reloaded.LoadFromCache();
        // ApplySavedOrder puts the saved IDs first in saved order, SPK01 then AC01, and leaves the
        // unlisted TV01 after them.
        Assert.Equal(new[] { "SPK01", "AC01", "TV01" }, reloaded.ApplySavedOrder(remotes, "remotes", d => d.DeviceId).Select(d => d.DeviceId));
        // The category order is read from a fresh manager, so the layout view model's moves were
        // stored and not just held in memory.
        Assert.Equal(new[] { "sensors", "physical", "remotes", "macros", "system" }, reloaded.GetCategoryOrder());
    }

    [Fact]
    public async Task Macro_CreateRunDelete_SendsItsCommand()
    {
        var (cloud, devices) = await RefreshedAsync();
        var macros = new MacroManager(cloud.Client(), devices);
        // Steps added after CreateMacro are saved through UpdateMacro, which reports true here.
        var macro = macros.CreateMacro("朝");
        // The setAll parameter follows the temperature,mode,fan,power layout that ViewModelTests
        // also checks.
        macro.Steps.Add(new MacroStep { Type = MacroStepType.Command, DeviceId = "AC01", DeviceName = "エアコン", Command = "setAll", Parameter = "26,2,3,on" });
        Assert.True(macros.UpdateMacro(macro));
        // From here on, every request gets an empty success body.
        cloud.Respond = (_, _) => FakeCloud.Json("""{"statusCode":100,"message":"success","body":{}}""");

        var result = await macros.ExecuteMacroAsync(macro.Id);

        Assert.StartsWith("✓", result);
        var (request, body) = cloud.Requests.Last();
        // The last request targets the AC01 command path and carries the raw parameter. The
        // manager also records the AC state taken from that parameter, giving temperature 26.
        Assert.Equal("/v1.1/devices/AC01/commands", request.RequestUri!.AbsolutePath);
        Assert.Contains("26,2,3,on", body);
        Assert.Equal(26, devices.GetLatestAcStatus()!.Temperature);
        // Each setAll preset for air conditioners is sent through a macro that is never saved. The
        // formatted AC status must then start with that preset's display name, which ties each
        // preset's name to the state it produces.
        foreach (var preset in DeviceCommandDefinitions.GetCommandsForDeviceType(RemoteType.AirConditioner).Where(c => c.Command == "setAll"))
        {
            await macros.ExecuteVirtualMacroAsync(new Macro { Name = preset.DisplayName, Steps = { new MacroStep { Type = MacroStepType.Command, DeviceId = "AC01", Command = preset.Command, Parameter = preset.Parameter } } });
            Assert.StartsWith(preset.DisplayName, AcStatusHelper.FormatStatus(devices.GetLatestAcStatus()!));
        }
        Assert.True(macros.DeleteMacro(macro.Id));
        // After deletion, a fresh MacroManager finds no stored macros.
        Assert.Empty(new MacroManager(cloud.Client(), devices).LoadMacros());
    }

    [Fact]
    public async Task Macro_UnknownDevice_UnmetAbortCondition_AndFailedCommand_StopTheRun()
    {
        var (cloud, devices) = await RefreshedAsync();
        var macros = new MacroManager(cloud.Client(), devices);
        // The count so far includes the refresh request; only requests after it are checked below.
        var sent = cloud.Requests.Count;
        // Local helper that builds a turnOn step for a device ID.
        MacroStep Command(string id) => new() { Type = MacroStepType.Command, DeviceId = id, Command = "turnOn" };

        var unknown = new Macro { Name = "x", Steps = { Command("GONE") } };
        // A step that names an ID absent from the device list ends the run with an error result.
        Assert.StartsWith("エラー: デバイス", await macros.ExecuteVirtualMacroAsync(unknown));

        // The meter reports 20.0, which fails the > 28 condition. With Action set to Abort, the
        // AC01 step after it does not run.
        cloud.Respond = (_, _) => FakeCloud.Json("""{"statusCode":100,"message":"success","body":{"temperature":20.0}}""");
        var hot = new MacroCondition { DeviceId = "METER01", Property = "temperature", Operator = ">", Value = "28", Action = ConditionAction.Abort };
        var aborted = new Macro { Name = "x", Steps = { new MacroStep { Type = MacroStepType.Condition, Condition = hot }, Command("AC01") } };
        Assert.StartsWith("条件不一致により中断", await macros.ExecuteVirtualMacroAsync(aborted));
        // There has been no POST since the refresh, so neither the unknown-device run nor the
        // aborted run sent a command.
        Assert.DoesNotContain(cloud.Requests.Skip(sent), r => r.Request.Method == HttpMethod.Post);

        // Status 161 makes each command fail.
        cloud.Respond = (_, _) => FakeCloud.Json("""{"statusCode":161,"message":"offline","body":{}}""");
        var failing = new Macro { Name = "x", Steps = { Command("AC01"), Command("TV01") } };
        Assert.StartsWith("✗", await macros.ExecuteVirtualMacroAsync(failing));
        // There is exactly one POST after the refresh, the failing AC01 command, so the run
        // stopped before the TV01 step.
        Assert.Single(cloud.Requests.Skip(sent), r => r.Request.Method == HttpMethod.Post);
    }

    [Fact]
    public void WindowState_RoundTrips_AndRepairsBadSizes()
    {
        var manager = new WindowStateManager();
        // The width of -5 is invalid, while the negative Left is a value the manager keeps.
        manager.Save(new WindowState { Width = -5, Left = -300, SelectedFilter = "ロック", IsDashSystemExpanded = false, SelectedMacroId = "M1" });

        var state = manager.Load();

        // The bad width is replaced by the default width of a new WindowState. Left and the other
        // fields round-trip unchanged.
        Assert.Equal(new WindowState().Width, state.Width);
        Assert.Equal(-300, state.Left);
        Assert.Equal("ロック", state.SelectedFilter);
        Assert.False(state.IsDashSystemExpanded);
        Assert.Equal("M1", state.SelectedMacroId);
    }
}
