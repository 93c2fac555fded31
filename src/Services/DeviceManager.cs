/*
 * Keeps one in-memory DeviceCache in step with a JSON file under the app data directory. The cache
 * holds infrared remotes, physical devices, last known air-conditioner states and per-category
 * ordering. LoadFromCache replaces the in-memory copy from disk. RefreshFromApiAsync replaces the
 * device lists from the cloud while carrying over stored states. The update and order methods
 * change the cache and then rewrite the whole file. Every access to _cache happens under
 * _cacheLock, and the private helpers SaveCacheInternal, MergeCacheData and
 * GetOrCreateOrderMapLocked expect the caller to already hold it. AcStatusUpdated is raised after
 * the lock is released whenever an air-conditioner state is changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SwitchBotWin.Models;
using SwitchBotWin.Services.Interfaces;

namespace SwitchBotWin.Services
{
    /// <summary>デバイスキャッシュ管理+API取得の実装</summary>
    public class DeviceManager : IDeviceManager
    {
        private readonly SwitchBotApiClient _apiClient;
        private static string CacheFilePath => Path.Combine(AppConstants.AppDataDir, "device_cache.json");
        private readonly object _cacheLock = new();
        private DeviceCache _cache = new();
        /// <summary>
        /// Per-category map from device ID to saved position, built lazily by
        /// GetOrCreateOrderMapLocked. It is cleared on load, and a category's entry is dropped
        /// whenever that category's order is saved.
        /// </summary>
        private readonly Dictionary<string, DeviceOrderMapCacheEntry> _orderMapCache = new();

        /// <summary>
        /// Shared options: indented output, case-insensitive property names and enums written as
        /// strings.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = JsonOptionsProvider.ReadWriteOptions;

        public DeviceManager(SwitchBotApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        // ===== キャッシュ操作 =====

        /// <summary>ローカルキャッシュからデバイス一覧を読み込み（リトライ付き）</summary>
        public List<InfraredRemoteDevice> LoadFromCache()
        {
            // Without a cache file the in-memory cache is left untouched and a new empty list is
            // returned.
            if (!File.Exists(CacheFilePath)) return new List<InfraredRemoteDevice>();
            try
            {
                // Only IOException and UnauthorizedAccessException are retried, so the
                // JsonException thrown below for a malformed cache goes straight to the catch
                // without a retry. The lock is taken inside each attempt, so the retry pause runs
                // without holding it.
                DeviceCache loadedCache = FileHelper.ExecuteWithFileRetry(() =>
                {
                    lock (_cacheLock)
                    {
                        string json = File.ReadAllText(CacheFilePath, Encoding.UTF8);
                        DeviceCache parsed = JsonSerializer.Deserialize<DeviceCache>(json, JsonOptions) ?? new DeviceCache();

                        // 読み込んだキャッシュの形式を検証（壊れたキャッシュは空キャッシュとして扱う）
                        if (!HasValidDeviceLists(parsed.InfraredRemotes, parsed.PhysicalDevices)
                            || parsed.CategoryOrder == null
                            || parsed.DeviceOrder == null
                            || parsed.DeviceOrder.Values.Any(order => order == null || order.Any(string.IsNullOrWhiteSpace)))
                        {
                            throw new JsonException("デバイスキャッシュの形式が不正です。");
                        }

                        return parsed;
                    }
                });

                lock (_cacheLock)
                {
                    _cache = loadedCache;
                    _orderMapCache.Clear();
                    // Category order is normalized against a fresh DeviceCache's defaults: unknown
                    // and repeated names are dropped while saved order is kept, then missing
                    // defaults are appended. For example, with defaults [A, B] and a saved [X, B,
                    // B], the result is [B, A].
                    List<string> defaultCategories = new DeviceCache().CategoryOrder;
                    _cache.CategoryOrder = _cache.CategoryOrder.Where(defaultCategories.Contains).Distinct().ToList();
                    foreach (string category in defaultCategories)
                    {
                        if (!_cache.CategoryOrder.Contains(category))
                        {
                            _cache.CategoryOrder.Add(category);
                        }
                    }
                    // Returns a copy, so callers cannot change the cached list.
                    return new List<InfraredRemoteDevice>(_cache.InfraredRemotes);
                }
            }
            catch (Exception)
            {
                // 読み込みに失敗した場合、キャッシュが未設定なら空キャッシュで復旧する。
                lock (_cacheLock)
                {
                    // A failed load keeps an already populated in-memory cache. Only a cache with
                    // no remotes, no physical devices and no LastUpdated is reset to a fresh one.
                    if (_cache == null
                        || (_cache.InfraredRemotes.Count == 0
                            && _cache.PhysicalDevices.Count == 0
                            && _cache.LastUpdated == default))
                    {
                        _cache = new DeviceCache();
                        _orderMapCache.Clear();
                    }

                    return _cache?.InfraredRemotes.ToList() ?? new List<InfraredRemoteDevice>();
                }
            }
        }

        /// <summary>キャッシュされた物理デバイス一覧を取得</summary>
        public List<SwitchBotDevice> GetPhysicalDevicesFromCache()
        {
            lock (_cacheLock)
            {
                // The copy is taken under the lock, so callers can enumerate it while another
                // thread replaces the cached list.
                return new List<SwitchBotDevice>(_cache.PhysicalDevices);
            }
        }

        /// <summary>API経由でデバイス一覧を最新化する</summary>
        public async Task<List<InfraredRemoteDevice>> RefreshFromApiAsync()
        {
            DeviceListResponse response = await _apiClient.GetDevicesAsync();
            // Status code 100 is the only response treated as success, and a missing body also
            // fails; in both cases the cache is left unchanged.
            if (response.StatusCode != 100 || response.Body == null)
            {
                throw new InvalidOperationException($"デバイス一覧の取得に失敗しました: {response.Message}");
            }

            List<InfraredRemoteDevice> apiDevices = response.Body.InfraredRemoteList;
            List<SwitchBotDevice> apiPhysicalDevices = response.Body.DeviceList;

            // レスポンス形式の破損（nullリスト、DeviceId重複など）を検知し、キャッシュを汚さない
            if (!HasValidDeviceLists(apiDevices, apiPhysicalDevices))
            {
                throw new InvalidOperationException("デバイス一覧の形式が不正です。");
            }

            lock (_cacheLock)
            {
                // Must run before InfraredRemotes is replaced, because the merge looks up states
                // in the old list.
                MergeCacheData(apiDevices);
                _cache.InfraredRemotes = apiDevices;
                _cache.PhysicalDevices = apiPhysicalDevices;
                _cache.LastUpdated = DateTime.UtcNow;
                // The in-memory cache keeps the new lists even when the file write returns false.
                SaveCacheInternal();
            }

            return apiDevices;
        }

        /// <summary>デバイスリストの形式検証（null・ID欠損・ID重複を拒否）</summary>
        private static bool HasValidDeviceLists(List<InfraredRemoteDevice>? remotes, List<SwitchBotDevice>? devices)
        {
            // Either list being null rejects the whole response or file.
            if (remotes == null || devices == null) return false;

            // deviceIdの欠損は後続の辞書参照・リスト操作で問題を起こすため拒否
            if (!remotes.All(d => d != null && !string.IsNullOrWhiteSpace(d.DeviceId) && d.RemoteType != null)) return false;
            if (!devices.All(d => d != null && !string.IsNullOrWhiteSpace(d.DeviceId) && d.DeviceType != null)) return false;

            // deviceIdの重複はデバイスコントロール処理の誤操作につながるため拒否
            if (remotes.Select(d => d.DeviceId).Distinct().Count() != remotes.Count) return false;
            // IDs are compared with default string equality, so two remotes with ID "A1" give 1
            // distinct ID out of 2 and fail validation.
            if (devices.Select(d => d.DeviceId).Distinct().Count() != devices.Count) return false;

            return true;
        }

        /// <summary>API由来のデバイス情報にキャッシュ済みのLastStateをマージする</summary>
        private void MergeCacheData(List<InfraredRemoteDevice> apiDevices)
        {
            foreach (InfraredRemoteDevice apiDevice in apiDevices)
            {
                // Matching is by DeviceId. Remotes new in the response keep whatever LastState the
                // API gave them, and cached remotes absent from the response disappear with their
                // state once the list is replaced.
                InfraredRemoteDevice? cached = _cache!.InfraredRemotes.FirstOrDefault(d => d.DeviceId == apiDevice.DeviceId);
                if (cached != null)
                {
                    apiDevice.LastState = cached.LastState;
                }
            }
        }

        /// <summary>キャッシュをファイルに保存</summary>
        public bool SaveCache()
        {
            lock (_cacheLock)
            {
                return SaveCacheInternal();
            }
        }

        /// <summary>
        /// The caller must hold _cacheLock. The whole cache is serialized and written, and any
        /// serialization or write failure returns false instead of throwing.
        /// </summary>
        private bool SaveCacheInternal()
        {
            try
            {
                string json = JsonSerializer.Serialize(_cache!, JsonOptions);

                return FileHelper.WriteAtomically(CacheFilePath, json);
            }
            catch
            {
                return false;
            }
        }

        // ===== 状態同期 =====
        public event Action<DeviceLastState>? AcStatusUpdated;

        /// <summary>
        /// Unknown device IDs are ignored, with no save and no event. A state is stored and saved
        /// for any remote type, but only air conditioners raise AcStatusUpdated.
        /// </summary>
        public void UpdateLastState(string deviceId, DeviceLastState state)
        {
            bool isAc = false;
            lock (_cacheLock)
            {
                InfraredRemoteDevice? device = _cache!.InfraredRemotes.FirstOrDefault(d => d.DeviceId == deviceId);
                if (device != null)
                {
                    device.LastState = state;
                    SaveCacheInternal();
                    isAc = device.RemoteType == "Air Conditioner";
                }
            }

            // Raised outside the lock, so handlers run without holding _cacheLock.
            if (isAc)
            {
                AcStatusUpdated?.Invoke(state);
            }
        }

        /// <summary>
        /// アプリケーションからAPIコマンドを送信した結果、即時に状態をキャッシュへ反映する
        /// </summary>
        public void UpdateAcStatusFromCommand(string deviceId, string commandName, string? parameter)
        {
            // Only air-conditioner remotes present in the cache are updated. turnOn and turnOff
            // change just Power, setAll replaces the whole state, and any other command leaves
            // both the cache and the event untouched.
            bool isAc = false;
            DeviceLastState? newState = null;

            lock (_cacheLock)
            {
                InfraredRemoteDevice? device = _cache!.InfraredRemotes.FirstOrDefault(d => d.DeviceId == deviceId);
                if (device != null && device.RemoteType == "Air Conditioner")
                {
                    if (commandName == "turnOn")
                    {
                        if (device.LastState != null)
                        {
                            device.LastState.Power = "on";
                            newState = device.LastState;
                        }
                        else
                        {
                            // A remote with no stored state starts from Temperature 26, Mode 1,
                            // FanSpeed 1 with power on.
                            device.LastState = new DeviceLastState { Temperature = 26, Mode = 1, FanSpeed = 1, Power = "on" };
                            newState = device.LastState;
                        }
                        SaveCacheInternal();
                        isAc = true;
                    }
                    else if (commandName == "turnOff")
                    {
                        if (device.LastState != null)
                        {
                            device.LastState.Power = "off";
                            newState = device.LastState;
                        }
                        else
                        {
                            // 初期化漏れ防止（turnOnと同様にデフォルト値を補完）
                            device.LastState = new DeviceLastState { Temperature = 26, Mode = 1, FanSpeed = 1, Power = "off" };
                            newState = device.LastState;
                        }
                        SaveCacheInternal();
                        isAc = true;
                    }
                    else if (commandName == "setAll" && parameter != null)
                    {
                        // "25,1,1,on" のフォーマット
                        string[] parts = parameter.Split(',');
                        // "25,1,1,on" traces to Temperature 25, Mode 1, FanSpeed 1, Power "on". A
                        // wrong part count, or non-integer values in the first three parts, leaves
                        // the state unchanged and raises no event.
                        if (parts.Length == 4 && int.TryParse(parts[0], out int temp) && int.TryParse(parts[1], out int mode) && int.TryParse(parts[2], out int fan))
                        {
                            // Any fourth part other than exactly "on", such as "ON", is stored as
                            // "off".
                            string power = parts[3] == "on" ? "on" : "off";
                            device.LastState = new DeviceLastState { Temperature = temp, Mode = mode, FanSpeed = fan, Power = power };
                            newState = device.LastState;
                            SaveCacheInternal();
                            isAc = true;
                        }
                    }
                }
            }

            if (isAc && newState != null)
            {
                AcStatusUpdated?.Invoke(newState);
            }
        }
        public DeviceLastState? GetLatestAcStatus()
        {
            lock (_cacheLock)
            {
                // Returns the state of the first air conditioner in list order that has one, or
                // null when none does.
                return _cache!.InfraredRemotes.Where(d => d.RemoteType == "Air Conditioner" && d.LastState != null).Select(d => d.LastState).FirstOrDefault();
            }
        }

        // ===== LastUpdated getter =====

        /// <summary>最終更新日時を取得する</summary>
        public DateTime? GetLastUpdated()
        {
            lock (_cacheLock)
            {
                // default(DateTime) marks a cache never refreshed from the API and is reported as
                // null.
                return _cache!.LastUpdated == default ? null : _cache.LastUpdated;
            }
        }

        // ===== デバイス並び順の操作 =====

        /// <summary>デバイスの並び順をキャッシュに保存する</summary>
        public void SaveDeviceOrder(string category, List<string> deviceIds)
        {
            lock (_cacheLock)
            {
                // Stores the caller's list itself. The cached index map is discarded, so the next
                // ApplySavedOrder rebuilds it.
                _cache!.DeviceOrder[category] = deviceIds;
                _orderMapCache.Remove(category);
                SaveCacheInternal();
            }
        }

        /// <summary>保存されたデバイスの並び順を取得する</summary>
        public List<string>? GetDeviceOrder(string category)
        {
            lock (_cacheLock)
            {
                // Returns the stored list itself, unlike GetCategoryOrder, which returns a copy.
                return _cache!.DeviceOrder.TryGetValue(category, out List<string>? order) ? order : null;
            }
        }

        /// <summary>カテゴリの並び順をキャッシュに保存する</summary>
        public void SaveCategoryOrder(List<string> order)
        {
            lock (_cacheLock)
            {
                // Stored as given; unknown or duplicate categories are only removed on the next
                // LoadFromCache.
                _cache!.CategoryOrder = order;
                SaveCacheInternal();
            }
        }

        /// <summary>保存されたカテゴリの並び順を取得する</summary>
        public List<string> GetCategoryOrder()
        {
            lock (_cacheLock)
            {
                return new List<string>(_cache!.CategoryOrder);
            }
        }

        /// <summary>
        /// デバイス一覧を保存順に並び替える（保存順に無いデバイスは末尾に維持）
        /// 入力リストの参照先（デバイスオブジェクト）は変更しない
        /// </summary>
        public IEnumerable<T> ApplySavedOrder<T>(IEnumerable<T> items, string category, Func<T, string> idSelector)
        {
            DeviceOrderMapCacheEntry orderCache;
            lock (_cacheLock)
            {
                // With no saved order, or an empty one, the input sequence is returned as is
                // rather than as a new list.
                if (!_cache!.DeviceOrder.TryGetValue(category, out List<string>? order) || order.Count == 0) return items;
                // The map is fetched under the lock, while the sorting itself runs after the lock
                // is released.
                orderCache = GetOrCreateOrderMapLocked(category, order);
            }

            return ApplySavedOrderCore(items, orderCache, idSelector);
        }

        private DeviceOrderMapCacheEntry GetOrCreateOrderMapLocked(string category, List<string> order)
        {
            // A cached map is reused only if it was built from this same list object and that list
            // still has the same count. Replacing the order or changing its length forces a
            // rebuild.
            if (_orderMapCache.TryGetValue(category, out DeviceOrderMapCacheEntry? cached)
                && ReferenceEquals(cached.SourceOrder, order)
                && cached.Count == order.Count)
            {
                return cached;
            }

            Dictionary<string, int> orderMap = new(order.Count);
            for (int i = 0; i < order.Count; i++)
            {
                // A repeated ID keeps its last position. For [a, b, a] the map is a→2 and b→1,
                // leaving position 0 empty.
                orderMap[order[i]] = i;
            }

            DeviceOrderMapCacheEntry created = new(order, order.Count, orderMap);
            _orderMapCache[category] = created;
            return created;
        }

        private static IEnumerable<T> ApplySavedOrderCore<T>(IEnumerable<T> items, DeviceOrderMapCacheEntry orderCache, Func<T, string> idSelector)
        {
            // Materializing the input once means idSelector runs exactly once per item.
            IList<T> sourceItems = items as IList<T> ?? items.ToList();
            if (sourceItems.Count == 0) return Array.Empty<T>();

            Dictionary<string, int> orderMap = orderCache.OrderMap;
            T[] buckets = new T[orderCache.Count];
            bool[] present = new bool[orderCache.Count];
            // Capacity guess for items outside the saved order: 5 items and 3 saved IDs give 2.
            List<T> unordered = new(Math.Max(0, sourceItems.Count - Math.Min(orderCache.Count, sourceItems.Count)));

            for (int i = 0; i < sourceItems.Count; i++)
            {
                T item = sourceItems[i];
                string id = idSelector(item);
                // Each saved position owns one bucket. Items whose ID is not in the saved order go
                // to unordered, keeping their input order.
                if (orderMap.TryGetValue(id, out int index) && (uint)index < (uint)buckets.Length)
                {
                    buckets[index] = item;
                    present[index] = true;
                }
                else
                {
                    unordered.Add(item);
                }
            }

            List<T> result = new(sourceItems.Count);
            // Trace: order [b, a] and items [a, c, b] fill buckets [b, a] and leave [c] unordered,
            // giving [b, a, c]. Saved IDs with no matching item leave gaps, which present skips.
            for (int i = 0; i < buckets.Length; i++)
            {
                if (present[i]) result.Add(buckets[i]);
            }

            result.AddRange(unordered);
            return result;
        }

        /// <summary>
        /// The cached index map together with the list reference and count it was built from, which
        /// are used to detect a stale map.
        /// </summary>
        private sealed record DeviceOrderMapCacheEntry(
            List<string> SourceOrder,
            int Count,
            Dictionary<string, int> OrderMap);

    }
}
