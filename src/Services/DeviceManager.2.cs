using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SwitchBotWin.Models;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.Services;

public class DeviceManager : IDeviceManager
{
    private readonly SwitchBotApiClient _apiClient;
    
    // JsonSerializerOptions is thread-safe and can be shared by all callers.
    // Controlled serialization occurs under _cacheLock to keep file snapshots ordered.
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        Services.JsonOptionsProvider.ReadWriteOptions;
    private static string CacheFilePath => Path.Combine(
            AppConstants.AppDataDir,
            "device_cache.json");
    private readonly object _cacheLock = new();
    private DeviceCache _cache = new DeviceCache();

    /// <summary>並び順Dictionaryキャッシュエントリ。_cacheLock 配下でのみアクセスします。</summary>
    private sealed record DeviceOrderMapCacheEntry(List<string> SourceOrder, int Count, Dictionary<string, int> OrderMap);

    /// <summary>カテゴリ → 並び順Dictionaryキャッシュ。</summary>
    private readonly Dictionary<string, DeviceOrderMapCacheEntry> _orderMapCache = new();

    public DeviceManager(SwitchBotApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public List<InfraredRemoteDevice> LoadFromCache()
    {
        if (!File.Exists(CacheFilePath))
        {
            return new List<InfraredRemoteDevice>();
        }

        try
        {
            // ファイルロックが競合している場合にリトライ（最大3回）
            _cache = FileHelper.ExecuteWithFileRetry(() =>
            {
                lock (_cacheLock)
                {
                    var json = File.ReadAllText(CacheFilePath, System.Text.Encoding.UTF8);
                    return JsonSerializer.Deserialize<DeviceCache>(json, JsonOptions)
                        ?? new DeviceCache();
                }
            });
            
            lock (_cacheLock)
            {
                // ロード時は並び順キャッシュをクリア
                _orderMapCache.Clear();
                
                // デフォルトにあって不足しているカテゴリ順序項目を末尾に追加（マージ時の安全ネット）
                var defaultCache = new DeviceCache();
                foreach (var cat in defaultCache.CategoryOrder)
                {
                    if (!_cache.CategoryOrder.Contains(cat)) _cache.CategoryOrder.Add(cat);
                }
                return _cache.InfraredRemotes;
            }
        }
        catch (Exception)
        {
            lock (_cacheLock)
            {
                if (_cache == null || (_cache.InfraredRemotes.Count == 0 && _cache.PhysicalDevices.Count == 0 && _cache.LastUpdated == default(DateTime)))
                {
                    _cache = new DeviceCache();
                    _orderMapCache.Clear();
                }
                return _cache?.InfraredRemotes ?? new List<InfraredRemoteDevice>();
            }
        }
    }

    public List<SwitchBotDevice> GetPhysicalDevicesFromCache()
    {
        lock (_cacheLock)
        {
            return new List<SwitchBotDevice>(_cache.PhysicalDevices);
        }
    }

    public async Task<List<InfraredRemoteDevice>> RefreshFromApiAsync()
    {
        var response = await _apiClient.GetDevicesAsync();
        
        if (response.StatusCode != 100 || response.Body == null)
        {
            throw new InvalidOperationException($"デバイス一覧の取得に失敗しました: {response.Message}");
        }
        
        var newRemotes = response.Body.InfraredRemoteList;
        var physicalDevices = response.Body.DeviceList;
        
        lock (_cacheLock)
        {
            // 古いキャッシュからLastStateを引き継ぐ
            MergeCacheData(newRemotes);

            _cache.InfraredRemotes = newRemotes;
            _cache.PhysicalDevices = physicalDevices;
            _cache.LastUpdated = DateTime.UtcNow;

            SaveCacheInternal();
        }
        
        return newRemotes;
    }

    private void MergeCacheData(List<InfraredRemoteDevice> apiDevices)
    {
        foreach (var apiDevice in apiDevices)
        {
            var cachedDevice = _cache.InfraredRemotes.FirstOrDefault(d => d.DeviceId == apiDevice.DeviceId);
            if (cachedDevice != null)
            {
                apiDevice.LastState = cachedDevice.LastState;
            }
        }
    }

    /// <summary>Public wrapper that acquires _cacheLock before saving to disk.</summary>
    public bool SaveCache()
    {
        lock (_cacheLock)
        {
            return SaveCacheInternal();
        }
    }

    /// <summary>
    /// Internal save without locking. MUST be called under _cacheLock.
    /// Serializes cache and writes it to disk atomically.
    /// </summary>
    private bool SaveCacheInternal()
    {
        try
        {
            var json = JsonSerializer.Serialize(_cache, JsonOptions);
            return FileHelper.WriteAtomically(CacheFilePath, json);
        }
        catch
        {
            return false;
        }
    }

    // AC API更新完了通知 (UIスレッドでのUI反映用)
    public event Action<DeviceLastState>? AcStatusUpdated;

    public void UpdateLastState(string deviceId, DeviceLastState state)
    {
        bool isAc = false;
        lock (_cacheLock)
        {
            var device = _cache.InfraredRemotes.FirstOrDefault(d => d.DeviceId == deviceId);
            if (device != null)
            {
                device.LastState = state;
                SaveCacheInternal();
                isAc = device.RemoteType == "Air Conditioner";
            }
        }

        if (isAc)
        {
            AcStatusUpdated?.Invoke(state);
        }
    }

    public void UpdateAcStatusFromCommand(string deviceId, string commandName, string parameter)
    {
        bool isAc = false;
        DeviceLastState? notifyState = null;
        lock (_cacheLock)
        {
            var device = _cache.InfraredRemotes.FirstOrDefault(d => d.DeviceId == deviceId);
            if (device != null && device.RemoteType == "Air Conditioner")
            {
                if (commandName == "turnOn" || commandName == "turnOff")
                {
                    bool isOn = commandName == "turnOn";
                    if (device.LastState != null)
                    {
                        device.LastState.Power = isOn ? "on" : "off";
                        notifyState = device.LastState;
                    }
                    else
                    {
                        device.LastState = new DeviceLastState
                        {
                            Temperature = 26,
                            Mode = 1,
                            FanSpeed = 1,
                            Power = isOn ? "on" : "off"
                        };
                        notifyState = device.LastState;
                    }
                    SaveCacheInternal();
                    isAc = true;
                }
                else if (commandName == "setAll" && parameter != null)
                {
                    var parts = parameter.Split(',');
                    if (parts.Length == 4 &&
                        int.TryParse(parts[0], out int temp) &&
                        int.TryParse(parts[1], out int mode) &&
                        int.TryParse(parts[2], out int fan))
                    {
                        string power = parts[3] == "on" ? "on" : "off";
                        // Create a new state object to ensure PropertyChanged is triggered on the UI
                        device.LastState = new DeviceLastState
                        {
                            Temperature = temp,
                            Mode = mode,
                            FanSpeed = fan,
                            Power = power
                        };
                        notifyState = device.LastState;
                        SaveCacheInternal();
                        isAc = true;
                    }
                }
            }
        }

        if (isAc && notifyState != null)
        {
            AcStatusUpdated?.Invoke(notifyState);
        }
    }

    public DeviceLastState? GetLatestAcStatus()
    {
        lock (_cacheLock)
        {
            return _cache.InfraredRemotes
                .Where(d => d.RemoteType == "Air Conditioner" && d.LastState != null)
                .Select(d => d.LastState)
                .FirstOrDefault();
        }
    }

    public DateTime? GetLastUpdated()
    {
        lock (_cacheLock)
        {
            return _cache.LastUpdated == default ? null : _cache.LastUpdated;
        }
    }


    public void SaveDeviceOrder(string category, List<string> deviceIds)
    {
        lock (_cacheLock)
        {
            _cache.DeviceOrder[category] = deviceIds;
            _orderMapCache.Remove(category);
            SaveCacheInternal();
        }
    }

    public List<string>? GetDeviceOrder(string category)
    {
        lock (_cacheLock)
        {
            return _cache.DeviceOrder.TryGetValue(category, out var order) ? order : null;
        }
    }

    public void SaveCategoryOrder(List<string> order)
    {
        lock (_cacheLock)
        {
            _cache.CategoryOrder = order;
            SaveCacheInternal();
        }
    }

    public List<string> GetCategoryOrder()
    {
        lock (_cacheLock)
        {
            return new List<string>(_cache.CategoryOrder);
        }
    }

    public IEnumerable<T> ApplySavedOrder<T>(IEnumerable<T> items, string category, Func<T, string> idSelector)
    {
        DeviceOrderMapCacheEntry? orderCache;

        lock (_cacheLock)
        {
            if (!_cache.DeviceOrder.TryGetValue(category, out var order) || order.Count == 0)
            {
                return items;
            }

            orderCache = GetOrCreateOrderMapLocked(category, order);
        }

        return ApplySavedOrderCore(items, orderCache, idSelector);
    }

    private DeviceOrderMapCacheEntry GetOrCreateOrderMapLocked(string category, List<string> order)
    {
        if (_orderMapCache.TryGetValue(category, out var cached) &&
            ReferenceEquals(cached.SourceOrder, order) &&
            cached.Count == order.Count)
        {
            return cached;
        }

        var orderMap = new Dictionary<string, int>(order.Count);
        for (int i = 0; i < order.Count; i++)
        {
            orderMap[order[i]] = i;
        }

        var entry = new DeviceOrderMapCacheEntry(order, order.Count, orderMap);
        _orderMapCache[category] = entry;
        return entry;
    }

    private static IEnumerable<T> ApplySavedOrderCore<T>(
        IEnumerable<T> items,
        DeviceOrderMapCacheEntry orderCache,
        Func<T, string> idSelector)
    {
        var list = items as IList<T> ?? items.ToList();
        if (list.Count == 0) return Array.Empty<T>();

        var orderMap = orderCache.OrderMap;
        var orderedSize = orderCache.Count;
        var sorted = new T?[orderedSize];
        var placed = new bool[orderedSize];
        var leftovers = new List<T>(Math.Max(0, list.Count - Math.Min(orderedSize, list.Count)));

        for (int i = 0; i < list.Count; i++)
        {
            var item = list[i];
            var id = idSelector(item);
            if (orderMap.TryGetValue(id, out var index) &&
                (uint)index < (uint)sorted.Length)
            {
                sorted[index] = item;
                placed[index] = true;
            }
            else
            {
                leftovers.Add(item);
            }
        }

        var result = new List<T>(list.Count);
        for (int i = 0; i < sorted.Length; i++)
        {
            if (placed[i])
            {
                result.Add(sorted[i]!);
            }
        }

        result.AddRange(leftovers);
        return result;
    }
}
