/*
 * Keeps an in-memory MacroStore of macros, saved to macros.json, and runs one macro at a time
 * against the device API. LoadMacros swaps the cached store for a validated copy from disk.
 * Create, update and delete change the cache under _storeLock and write it back through
 * SaveInternal. Execution first checks each step's shape and device ids against the DeviceManager
 * caches. It then walks the steps in order, sending commands, waiting out delays and evaluating
 * conditions that can abort the run or skip ahead. A linked CancellationTokenSource in
 * _executionCts marks a run as active and lets CancelExecution stop it.
 */
using SwitchBotWin.Models;
using System.IO;
using System.Text.Json;
using SwitchBotWin.Models.Enums;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.Services;

public class MacroManager : IMacroManager
{
    private readonly SwitchBotApiClient _apiClient;
    private readonly DeviceManager _deviceManager;
    /// <summary>
    /// Non-null exactly while a run is active, so it serves as both the busy flag and the
    /// cancellation handle; it is read and written only under _executionLock.
    /// </summary>
    private CancellationTokenSource? _executionCts;
    /// <summary>
    /// Guards _store and its Macros list, including the file read in LoadMacros and the writes
    /// SaveInternal makes for Create, Update and Delete.
    /// </summary>
    private readonly object _storeLock = new();
    /// <summary>
    /// Starts empty, so GetMacros and the edit methods work before LoadMacros has run.
    /// </summary>
    private MacroStore _store = new();
    private readonly object _executionLock = new();

    private static string MacroFilePath =>
        Path.Combine(AppConstants.AppDataDir, "macros.json");

    // ExecuteVirtualMacroAsync とのデータ競合を避けるため、実行状態はロック内で読む
    public bool IsExecuting { get { lock (_executionLock) return _executionCts is not null; } }

    private static readonly JsonSerializerOptions JsonOptions = JsonOptionsProvider.ReadWriteOptions;

    public MacroManager(SwitchBotApiClient apiClient, DeviceManager deviceManager)
    {
        _apiClient = apiClient;
        _deviceManager = deviceManager;
    }

    /// <summary>
    /// マクロをJSONファイルから読み込む
    /// ファイルがない場合や読み込みエラー時は空リストを返す
    /// </summary>
    public List<Macro> LoadMacros()
    {
        // A missing file returns an empty list without touching _store, so any macros already
        // cached stay in memory.
        if (!File.Exists(MacroFilePath))
        {
            return new List<Macro>();
        }

        try
        {
            // Reading and validation run inside the retry helper; _store is replaced only after it
            // returns a store that passed the checks below.
            var loadedStore = FileHelper.ExecuteWithFileRetry(() =>
            {
                lock (_storeLock)
                {
                    var json = File.ReadAllText(MacroFilePath, System.Text.Encoding.UTF8);
                    var loaded = JsonSerializer.Deserialize<MacroStore>(json, JsonOptions) ?? new MacroStore();
                    // A single null macro, blank Id, null Steps list or null step rejects the
                    // whole file instead of loading part of it, and the thrown JsonException ends
                    // in the catch below.
                    if (loaded.Macros is null || loaded.Macros.Any(m =>
                        m is null ||
                        string.IsNullOrWhiteSpace(m.Id) ||
                        m.Steps is null ||
                        m.Steps.Any(s => s is null)))
                    {
                        throw new JsonException("マクロファイルの形式が不正です。");
                    }
                    return loaded;
                }
            }, 3, 50);

            lock (_storeLock)
            {
                _store = loadedStore;
                // Returns a copy of the list, so callers can't add or remove cached entries; the
                // Macro objects themselves are shared.
                return new List<Macro>(_store.Macros);
            }
        }
        catch (Exception)
        {
            lock (_storeLock)
            {
                // On failure, a cache that already holds macros is kept, and only an empty or null
                // store is reset. A bad file at first load therefore yields an empty list, while a
                // bad reload after a good one keeps the earlier macros.
                if (_store is null || _store.Macros.Count == 0)
                {
                    _store = new MacroStore();
                }

                return _store?.Macros is not null ? new List<Macro>(_store.Macros) : new List<Macro>();
            }
        }
    }

    /// <summary>
    /// 現在のキャッシュ済みマクロ一覧を返す
    /// </summary>
    public List<Macro> GetMacros()
    {
        lock (_storeLock)
        {
            return new List<Macro>(_store.Macros);
        }
    }

    /// <summary>
    /// IDでマクロの完全オブジェクトを取得
    /// </summary>
    public Macro? GetMacroById(string id)
    {
        lock (_storeLock)
        {
            // Returns the cached instance itself, so edits to it change the cache even before
            // UpdateMacro saves them.
            return _store.Macros.FirstOrDefault(m => m.Id == id);
        }
    }

    /// <summary>
    /// 新しいマクロを作成してリストに追加
    /// </summary>
    public Macro CreateMacro(string name = "新しいマクロ")
    {
        var macro = new Macro
        {
            Name = name,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        lock (_storeLock)
        {
            _store.Macros.Add(macro);
            // The save runs under the lock so the file matches the list. On failure the macro is
            // removed again and an IOException is thrown, so callers get an exception rather than
            // a result flag.
            if (!SaveInternal())
            {
                _store.Macros.Remove(macro);
                throw new IOException("マクロを保存できませんでした。保存先の空き容量やアクセス権を確認してください。");
            }
        }

        return macro;
    }

    /// <summary>
    /// マクロが編集・保存されたときに発火するイベント。
    /// </summary>
    public event Action<Macro>? MacroUpdated;

    /// <summary>
    /// マクロの更新と保存
    /// </summary>
    public bool UpdateMacro(Macro macro)
    {
        bool saved;
        lock (_storeLock)
        {
            // Matches by Id; an unknown Id returns false without saving or raising MacroUpdated.
            var index = _store.Macros.FindIndex(m => m.Id == macro.Id);
            if (index < 0)
            {
                return false;
            }

            macro.UpdatedAt = DateTime.UtcNow;
            // Unlike CreateMacro and DeleteMacro, a failed save here leaves the replaced entry and
            // its new UpdatedAt in the cache and only returns false.
            _store.Macros[index] = macro;
            saved = SaveInternal();
        }

        // ロック解除後にイベント発火
        if (saved)
        {
            // Handlers run without _storeLock held, so other threads using the manager are not
            // blocked while they run.
            MacroUpdated?.Invoke(macro);
        }

        return saved;
    }

    /// <summary>
    /// マクロの削除
    /// </summary>
    public bool DeleteMacro(string id)
    {
        lock (_storeLock)
        {
            var index = _store.Macros.FindIndex(m => m.Id == id);
            if (index < 0)
            {
                return false;
            }

            // Kept so that it can be put back at the same index, in the original order, if the
            // write fails.
            var removed = _store.Macros[index];
            _store.Macros.RemoveAt(index);
            if (SaveInternal())
            {
                return true;
            }

            // 保存（書き込み）失敗時はリストを復元（冪等性を保つ）
            _store.Macros.Insert(index, removed);
            return false;
        }
    }

    /// <summary>
    /// マクロの実行（逐次処理）
    /// cancellationToken によるユーザーキャンセル対応
    /// </summary>
    public async Task<string> ExecuteMacroAsync(string macroId, IProgress<MacroProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Runs the cached object, which may hold edits that were never saved.
        var macro = GetMacroById(macroId);
        if (macro is null)
        {
            return "エラー: マクロが見つかりません";
        }

        return await ExecuteVirtualMacroAsync(macro, progress, cancellationToken);
    }

    /// <summary>
    /// 仮想マクロの実行（保存時点でなく最新のマクロオブジェクトをそのまま受け取る）
    /// </summary>
    public async Task<string> ExecuteVirtualMacroAsync(Macro macro, IProgress<MacroProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!macro.IsEnabled)
        {
            return "エラー: 無効になっているマクロは実行できません";
        }

        if (macro.Steps == null || macro.Steps.Count == 0)
        {
            return "エラー: マクロにステップが含まれていません";
        }

        // Validation happens before the execution slot is taken, so a rejected macro never blocks
        // another run.
        var validationError = ValidateMacro(macro);
        if (validationError is not null)
        {
            return validationError;
        }

        // Snapshot of the step list, so adding or removing steps during a run doesn't change the
        // loop; the step objects are still shared.
        var steps = macro.Steps.ToArray();

        // キャンセル検査と _executionCts 設定を1つのロック内でアトミックに行い、
        // 二重実行のレースを防ぐ。実行中かどうかはロック内の _executionCts だけで判定し、
        // 食い違いうる別のフラグは持たない。
        CancellationTokenSource newCts;
        lock (_executionLock)
        {
            if (_executionCts is not null)
            {
                return "エラー: 別のマクロを実行中です。終了してから再実行してください。";
            }

            // Linked to the caller's token, so either caller cancellation or CancelExecution stops
            // the run.
            newCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _executionCts = newCts;
        }
        var token = newCts.Token;

        try
        {
            // Example: for [Condition A (not met, skip), Command 1, Delay, Condition B, Command
            // 2], Command 1 and Delay are reported as skipped, while Condition B clears the flag
            // and is evaluated normally.
            var isSkipping = false;
            var totalSteps = steps.Length;

            for (int i = 0; i < totalSteps; i++)
            {
                token.ThrowIfCancellationRequested();

                var step = steps[i];

                // スキップモード中は次の条件ステップまで飛ばす
                if (isSkipping)
                {
                    if (step.Type == MacroStepType.Condition)
                    {
                        isSkipping = false;
                        // 条件ステップ自体は評価を行う（下の処理へ流れる）
                    }
                    else
                    {
                        progress?.Report(new MacroProgress
                        {
                            CurrentStep = i + 1,
                            TotalSteps = totalSteps,
                            StepDescription = $"[スキップ] {step.DisplayText}",
                            WasSkipped = true
                        });
                        continue;
                    }
                }

                // 進捗通知
                progress?.Report(new MacroProgress
                {
                    CurrentStep = i + 1,
                    TotalSteps = totalSteps,
                    StepDescription = step.DisplayText
                });

                // ステップを実行
                switch (step.Type)
                {
                    case MacroStepType.Command:
                        await ExecuteCommandStepAsync(step, token);
                        break;

                    case MacroStepType.Delay:
                        // ValidateMacro has already rejected negative DelayMs; a value of 0
                        // completes at once.
                        await Task.Delay(step.DelayMs, token);
                        break;

                    case MacroStepType.Condition:
                        var conditionMet = await EvaluateConditionAsync(step, token);
                        if (!conditionMet)
                        {
                            // Abort ends the run with a normal return value, not an exception; the
                            // finally block still frees the execution slot.
                            if (step.Condition?.Action == ConditionAction.Abort)
                            {
                                progress?.Report(new MacroProgress
                                {
                                    CurrentStep = i + 1,
                                    TotalSteps = totalSteps,
                                    StepDescription = $"条件不一致により中断: {step.DisplayText}",
                                    IsCompleted = true
                                });
                                return $"条件不一致により中断: {step.DisplayText}";
                            }
                            else
                            {
                                isSkipping = true;
                            }
                        }
                        break;
                }

                // ステップ間の最小間隔（200ms）
                token.ThrowIfCancellationRequested();
                // A 200 ms gap follows every executed step except the last and any step followed
                // by a Delay. For Command, Command, Delay 1000, Command: there is a gap after the
                // first command, none after the second, and one after the delay. Skipped steps
                // continue before this point and add no gap.
                if (i < totalSteps - 1 && steps[i + 1].Type != MacroStepType.Delay)
                {
                    await Task.Delay(AppConstants.MacroMinStepIntervalMs, token);
                }
            }

            progress?.Report(new MacroProgress
            {
                CurrentStep = totalSteps,
                TotalSteps = totalSteps,
                StepDescription = "完了",
                IsCompleted = true
            });

            return $"✓ マクロ「{macro.Name}」の実行が完了しました";
        }
        catch (OperationCanceledException)
        {
            // Catches cancellation from the linked token and any OperationCanceledException from
            // the awaited calls; no final progress is reported in this case.
            return $"マクロ「{macro.Name}」の実行がキャンセルされました";
        }
        catch (Exception ex)
        {
            // Any other failure, such as a rejected command, stops the remaining steps; the
            // progress report carries IsCompleted together with the error text.
            var errorMsg = $"✗ マクロ実行エラー: {ex.Message}";
            progress?.Report(new MacroProgress
            {
                StepDescription = errorMsg,
                IsCompleted = true,
                Error = ex.Message
            });
            return errorMsg;
        }
        finally
        {
            // _executionCts のリセットと CancellationTokenSource の破棄を同じロック内で行い、
            // ロック外（非アトミック）でDisposeするレースを防止
            lock (_executionLock)
            {
                // Clearing the field reopens the slot for the next run; the source is disposed
                // under the same lock that CancelExecution uses.
                _executionCts = null;
                newCts.Dispose();
            }
        }
    }

    /// <summary>
    /// 実行中のマクロをキャンセルする
    /// </summary>
    public void CancelExecution()
    {
        lock (_executionLock)
        {
            // Does nothing when idle. Taking the same lock as the finally block means Cancel is
            // never called on a source that has already been disposed.
            _executionCts?.Cancel();
        }
    }

    /// <summary>
    /// マクロに含まれる参照デバイス（操作対象・条件センサー）が
    /// デバイス一覧キャッシュに存在するかを検証する。
    /// 存在しないデバイスを参照した場合はエラーメッセージを返す。
    /// </summary>
    private string? ValidateMacro(Macro macro)
    {
        // Known ids combine the IR and physical device caches; if both are empty, every command or
        // condition step fails the check.
        var irDevices = _deviceManager.LoadFromCache();
        var physicalDevices = _deviceManager.GetPhysicalDevicesFromCache();
        var knownIds = new HashSet<string>();
        foreach (var d in irDevices)
        {
            knownIds.Add(d.DeviceId);
        }
        foreach (var d in physicalDevices)
        {
            knownIds.Add(d.DeviceId);
        }

        foreach (var step in macro.Steps)
        {
            // The first offending step returns an error. Step shape is checked first, then the
            // command's target device, then the condition's sensor.
            if (step is null ||
                !Enum.IsDefined(step.Type) ||
                (step.Type == MacroStepType.Delay && step.DelayMs < 0) ||
                (step.Type == MacroStepType.Command && (string.IsNullOrWhiteSpace(step.DeviceId) || string.IsNullOrWhiteSpace(step.Command))) ||
                (step.Type == MacroStepType.Condition && step.Condition is null))
            {
                return "エラー: マクロに不正なステップが含まれています";
            }

            if (step.Type == MacroStepType.Command &&
                !string.IsNullOrEmpty(step.DeviceId) &&
                !knownIds.Contains(step.DeviceId))
            {
                // Falls back to the raw DeviceId when the step has no DeviceName.
                return $"エラー: デバイス「{step.DeviceName ?? step.DeviceId}」が見つかりません。" +
                       $"デバイスが削除されたか、接続が切断された可能性があります。";
            }

            if (step.Type == MacroStepType.Condition && step.Condition is not null
                && !knownIds.Contains(step.Condition.DeviceId))
            {
                return $"エラー: 条件で参照するセンサー「{step.Condition.DeviceName}」が見つかりません。" +
                       $"デバイスが削除されたか、接続が切断された可能性があります。";
            }
        }

        return null;
    }

    /// <summary>
    /// コマンドステップの実行
    /// </summary>
    private async Task ExecuteCommandStepAsync(MacroStep step, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        // The null fallbacks matter mainly for Parameter and CommandType, since validation has
        // already required a non-blank Command.
        var command = new CommandRequest
        {
            Command = step.Command ?? "turnOn",
            Parameter = step.Parameter ?? "default",
            CommandType = step.CommandType ?? "command"
        };

        // コマンド送信時の効果音
        SoundService.PlayCommandSound();

        // The sound plays before the request is sent, so it sounds even when the send fails.
        var response = await _apiClient.SendCommandAsync(step.DeviceId!, command);

        // Any status other than 100 throws; ExecuteVirtualMacroAsync turns this into an error
        // result and the run ends.
        if (response.StatusCode != 100)
        {
            throw new InvalidOperationException(
                $"コマンド送信失敗 ({step.DeviceName}): {response.Message}");
        }

        // コマンドを送信した直後に、楽観的な状態更新をキャッシュに反映する。
        _deviceManager.UpdateAcStatusFromCommand(step.DeviceId!, command.Command, command.Parameter);
    }

    /// <summary>
    /// 条件ステップの評価
    /// </summary>
    private async Task<bool> EvaluateConditionAsync(MacroStep step, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        if (step.Condition is null)
        {
            return true;
        }

        try
        {
            // The token isn't passed to this call, so cancellation is noticed only after the
            // status request returns.
            var statusResponse = await _apiClient.GetDeviceStatusAsync(step.Condition.DeviceId);
            token.ThrowIfCancellationRequested();

            if (statusResponse.StatusCode != 100 || statusResponse.Body == null)
            {
                // A failed status or a missing body counts as "not met", which leads to an abort
                // or a skip rather than an error.
                return false;
            }

            return step.Condition.Evaluate(statusResponse.Body);
        }
        catch(OperationCanceledException)
        {
            // Rethrown so that cancellation ends the run instead of being read as an unmet
            // condition.
            throw;
        }
        catch(Exception)
        {
            // Any other exception also counts as "not met".
            return false;
        }
    }

    /// <summary>
    /// マクロをJSONファイルに保存
    /// </summary>
    private bool SaveInternal()
    {
        try
        {
            // Callers hold _storeLock, so the list can't change while it is serialized;
            // serialization and write failures both come back as false.
            var json = JsonSerializer.Serialize(_store, JsonOptions);
            return FileHelper.WriteAtomically(MacroFilePath, json);
        }
        catch
        {
            return false;
        }
    }
}
