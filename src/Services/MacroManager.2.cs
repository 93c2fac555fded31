using System.IO;
using System.Text.Json;
using System.Linq;
using System.Threading;
using SwitchBotWin.Models;
using SwitchBotWin.Models.Exceptions;
using SwitchBotWin.Models.Enums;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.Services;

/// <summary>
/// マクロ管理サービス
/// マクロの保存・読み込み（JSONファイル）と実行を管理
/// </summary>
public class MacroManager : IMacroManager
{
    private readonly SwitchBotApiClient _apiClient;
    private readonly DeviceManager _deviceManager;
    private CancellationTokenSource? _executionCts;

    private static string MacroFilePath => Path.Combine(AppConstants.AppDataDir, "macros.json");

    /// <summary>
    /// マクロを実行中かどうか
    /// </summary>
    public bool IsExecuting => _executionCts != null && !_executionCts.IsCancellationRequested;

    private readonly object _storeLock = new();
    private MacroStore _store = new();

    public MacroManager(SwitchBotApiClient apiClient, DeviceManager deviceManager)
    {
        _apiClient = apiClient;
        _deviceManager = deviceManager;
    }

    /// <summary>
    /// JSONファイルからマクロを読み込む
    /// </summary>
    public List<Macro> LoadMacros()
    {
        if (!File.Exists(MacroFilePath))
            return new List<Macro>();

        try
        {
            _store = FileHelper.ExecuteWithFileRetry(() =>
            {
                lock (_storeLock)
                {
                    var json = File.ReadAllText(MacroFilePath, System.Text.Encoding.UTF8);
                    return JsonSerializer.Deserialize<MacroStore>(json, JsonOptions) ?? new MacroStore();
                }
            });
            lock (_storeLock)
            {
                return new List<Macro>(_store.Macros);
            }
        }
        catch (Exception)
        {
            lock (_storeLock)
            {
                if (_store == null || _store.Macros.Count == 0) _store = new MacroStore();
                return _store?.Macros != null ? new List<Macro>(_store.Macros) : new List<Macro>();
            }
        }
    }

    // ==========================
    // データ操作メソッド
    // ==========================

    /// <summary>
    /// 保存済みのマクロ一覧を取得する
    /// </summary>
    public List<Macro> GetMacros()
    {
        lock (_storeLock)
        {
            return new List<Macro>(_store.Macros);
        }
    }

    /// <summary>
    /// 指定したIDのマクロを取得する
    /// </summary>
    public Macro? GetMacroById(string id)
    {
        lock (_storeLock)
        {
            return _store.Macros.FirstOrDefault(m => m.Id == id);
        }
    }

    /// <summary>
    /// 空の新しいマクロを作成して保存する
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
            SaveInternal();
        }
        return macro;
    }

    public event Action<Macro>? MacroUpdated;

    /// <summary>
    /// マクロ情報（編集内容）を更新して保存する。不正なIDが渡された場合は false を返す。
    /// </summary>
    public bool UpdateMacro(Macro macro)
    {
        bool saved;
        lock (_storeLock)
        {
            var index = _store.Macros.FindIndex(m => m.Id == macro.Id);
            if (index < 0)
                return false;

            macro.UpdatedAt = DateTime.UtcNow;
            _store.Macros[index] = macro;
            saved = SaveInternal();
        }

        if (saved) MacroUpdated?.Invoke(macro);
        return saved;
    }

    /// <summary>
    /// マクロを削除して保存する
    /// </summary>
    public bool DeleteMacro(string id)
    {
        lock (_storeLock)
        {
            var removed = _store.Macros.RemoveAll(m => m.Id == id) > 0;
            if (removed)
            {
                SaveInternal();
            }
            return removed;
        }
    }

    /// <summary>
    /// 指定マクロを実行（ID指定版）
    /// </summary>
    public async Task<string> ExecuteMacroAsync(
        string macroId,
        IProgress<MacroProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var macro = GetMacroById(macroId);
        if (macro == null)
            return "エラー: マクロが見つかりません";

        return await ExecuteVirtualMacroAsync(macro, progress, cancellationToken);
    }

    /// <summary>
    /// マクロを実行する
    /// </summary>
    public async Task<string> ExecuteVirtualMacroAsync(
        Macro macro,
        IProgress<MacroProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (macro.Steps.Count == 0)
            return "エラー: マクロにステップが含まれていません";

        // デバイスの存在と型を確認
        var validationError = ValidateMacro(macro);
        if (validationError != null)
            return validationError;

        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Interlocked.Exchange(ref _executionCts, cts)?.Dispose();
        CancellationToken token = cts.Token;

        try
        {
            var isSkipping = false;

            // totalSteps を事前に計算
            var totalSteps = macro.Steps.Count;

            for (int i = 0; i < totalSteps; i++)
            {
                token.ThrowIfCancellationRequested();

                var step = macro.Steps[i];

                if (isSkipping)
                {
                    // Conditionステップが来たらスキップ解除して評価
                    if (step.Type == MacroStepType.Condition)
                    {
                        isSkipping = false;
                    }
                    else
                    {
                        // スキップ中のステップは進捗だけ報告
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

                progress?.Report(new MacroProgress
                {
                    CurrentStep = i + 1,
                    TotalSteps = totalSteps,
                    StepDescription = step.DisplayText
                });

                switch (step.Type)
                {
                    case MacroStepType.Command:
                        await ExecuteCommandStepAsync(step, token);
                        break;

                    case MacroStepType.Delay:
                        await Task.Delay(step.DelayMs, token);
                        break;

                    case MacroStepType.Condition:
                        var conditionMet = await EvaluateConditionAsync(step, token);
                        if (!conditionMet)
                        {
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
                            isSkipping = true;
                        }
                        break;
                }

                // コマンド実行後の短い待機（Delay以外）
                if (i < totalSteps - 1 && macro.Steps[i + 1].Type != MacroStepType.Delay)
                {
                    await Task.Delay(200, token);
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
            return $"マクロ「{macro.Name}」の実行がキャンセルされました";
        }
        catch (Exception ex)
        {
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
            Interlocked.Exchange(ref _executionCts, null)?.Dispose();
        }
    }

    /// <summary>
    /// 実行中のマクロをキャンセル
    /// </summary>
    public void CancelExecution()
    {
        _executionCts?.Cancel();
    }

    /// <summary>
    /// マクロ内の参照デバイスが存在するかを検証
    /// </summary>
    private string? ValidateMacro(Macro macro)
    {
        // 赤外線リモコンと物理デバイスの両方を取得
        var irDevices = _deviceManager.LoadFromCache();
        var physicalDevices = _deviceManager.GetPhysicalDevicesFromCache();

        var deviceIds = new HashSet<string>();
        foreach (var ir in irDevices) deviceIds.Add(ir.DeviceId);
        foreach (var phy in physicalDevices) deviceIds.Add(phy.DeviceId);

        foreach (var step in macro.Steps)
        {
            if (step.Type == MacroStepType.Command)
            {
                if (!string.IsNullOrEmpty(step.DeviceId))
                {
                    if (!deviceIds.Contains(step.DeviceId))
                    {
                        return $"エラー: デバイス「{step.DeviceName ?? step.DeviceId}」が見つかりません。デバイスが削除されたか、接続が切断された可能性があります。";
                    }
                }
            }
            else if (step.Type == MacroStepType.Condition && step.Condition != null)
            {
                // Conditionが参照するセンサーデバイス
                if (!deviceIds.Contains(step.Condition.DeviceId))
                {
                    return $"エラー: 条件で参照するセンサー「{step.Condition.DeviceName}」が見つかりません。デバイスが削除されたか、接続が切断された可能性があります。";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// コマンドステップを実行
    /// </summary>
    private async Task ExecuteCommandStepAsync(MacroStep step, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        var command = new CommandRequest
        {
            Command = step.Command ?? "turnOn",
            Parameter = step.Parameter ?? "default",
            CommandType = step.CommandType ?? "command"
        };

        // 効果音を実行前に再生（結果を待たずに鳴らしてリズムを優先）
        SoundService.PlayCommandSound();

        var response = await _apiClient.SendCommandAsync(step.DeviceId, command);

        if (response.StatusCode != 100)
        {
            throw new InvalidOperationException($"コマンド送信失敗 ({step.DeviceName}): {response.Message}");
        }

        // ローカルキャッシュを更新
        _deviceManager.UpdateAcStatusFromCommand(step.DeviceId, command.Command, command.Parameter);
    }

    /// <summary>
    /// 条件ステップを評価
    /// </summary>
    private async Task<bool> EvaluateConditionAsync(MacroStep step, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        if (step.Condition == null)
            return true;

        try
        {
            var statusResponse = await _apiClient.GetDeviceStatusAsync(step.Condition.DeviceId);

            if (statusResponse.Body == null)
                return false;

            return step.Condition.Evaluate(statusResponse.Body);
        }
        catch (Exception)
        {
            // ステータス取得失敗時は条件を満たさないと判断
            return false;
        }
    }

    /// <summary>
    /// マクロをファイルに書き出す（アトミック）
    /// </summary>
    private bool SaveInternal()
    {
        // 呼び出し元で lock (_storeLock) していることを前提とする
        try
        {
            var json = JsonSerializer.Serialize(_store, JsonOptions);
            return FileHelper.WriteAtomically(MacroFilePath, json);
        }
        catch
        {
            return false;
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = JsonOptionsProvider.ReadWriteOptions;
}
