/*
 * Builds the filter labels that the current devices make available, and applies a chosen label to
 * split devices into IR remotes, data devices and controllable devices. Both methods rely on the
 * same label strings and the two static tables. DisplayToApiType maps Japanese labels to IR remote
 * type names. MainIrTypes decides which IR types fall under その他. FilterDevices expects one of the
 * labels produced here; an unrecognised non-null label leaves the unfiltered defaults in place.
 */
using System.Collections.Generic;
using System.Linq;
using SwitchBotWin.Models;

namespace SwitchBotWin.Services
{
    /// <summary>
    /// デバイスフィルタリングロジック。
    /// filterType → API 型マッピングを Dictionary で保持し、
    /// フィルタリング方法変更時の主修正箇所を一箇所に限定。
    /// </summary>
    public class DeviceFilterService
    {
        /// <summary>フィルターが選択された際に、メイン IR 型以外を「その他」として扱うための集合</summary>
        private static readonly HashSet<string> MainIrTypes = new HashSet<string>
        {
            "Air Conditioner", "TV", "Light", "Fan", "DVD", "Set Top Box", "Streamer", "Speaker"
        };

        /// <summary>
        /// Every value here is also in MainIrTypes, so each main IR type has exactly one label.
        /// RebuildFilterTypes searches this table by value.
        /// </summary>
        private static readonly Dictionary<string, string> DisplayToApiType = new Dictionary<string, string>
        {
            ["エアコン"] = "Air Conditioner",
            ["テレビ"] = "TV",
            ["照明"] = "Light",
            ["扇風機"] = "Fan",
            ["DVD"] = "DVD",
            ["セットトップボックス"] = "Set Top Box",
            ["ストリーマー"] = "Streamer",
            ["スピーカー"] = "Speaker"
        };
        /// <summary>
        /// 利用可能なフィルタータイプのリストを構築する。
        /// </summary>
        public List<string> RebuildFilterTypes(
            IEnumerable<InfraredRemoteDevice> irDevices,
            IEnumerable<SwitchBotDevice> physicalDevices,
            bool hasMacros)
        {
            // 全て is always the first label.
            var allTypes = new List<string> { "全て" };

            // Looks up labels by value. When no value matches, FirstOrDefault returns a default
            // pair whose Key is null, and the Where drops it. For example, RemoteType "Projector"
            // produces null here but still counts toward hasOtherIr. Labels follow the order in
            // which each type first appears in irDevices.
            var irTypes = irDevices
                .Select(d => d.RemoteType)
                .Distinct()
                .Select(type => DisplayToApiType
                    .FirstOrDefault(kvp => kvp.Value == type).Key)
                .Where(key => key != null);

            foreach (var type in irTypes)
            {
                // Keeps each label once, even if the same type appears more than once.
                if (!allTypes.Contains(type))
                    allTypes.Add(type);
            }

            // Materialised once because it is queried up to seven times below.
            var pList = physicalDevices.ToList();
            // True when any IR device's RemoteType is outside MainIrTypes, including a null
            // RemoteType, since Contains(null) is false for this set.
            var hasOtherIr = irDevices.Any(d => !MainIrTypes.Contains(d.RemoteType));

            // Physical-device labels are appended in this fixed order, each at most once, whatever
            // the order of the devices; マクロ comes last and appears only when hasMacros is set.
            if (pList.Any(d => d.IsMeter)) allTypes.Add("温湿度計");
            if (pList.Any(d => d.IsMotionSensor)) allTypes.Add("人感センサー");
            if (pList.Any(d => d.DeviceType == "Bot")) allTypes.Add("ボット");
            if (pList.Any(d => d.IsCurtain)) allTypes.Add("カーテン");
            if (pList.Any(d => d.IsSmartLock)) allTypes.Add("ロック");
            if (pList.Any(d => d.IsPlug)) allTypes.Add("プラグ");
            if (pList.Any(d => d.IsHub)) allTypes.Add("ハブ");
            if (hasOtherIr) allTypes.Add("その他");
            if (hasMacros) allTypes.Add("マクロ");

            return allTypes;
        }

        /// <summary>
        /// 指定されたフィルタータイプに基づいてデバイスをフィルタリングする。
        /// </summary>
        public void FilterDevices(
            string selectedFilterType,
            IEnumerable<InfraredRemoteDevice> allIr,
            IEnumerable<SwitchBotDevice> allPhysical,
            out IEnumerable<InfraredRemoteDevice> filteredIr,
            out IEnumerable<SwitchBotDevice> filteredSensors,
            out IEnumerable<SwitchBotDevice> filteredControl)
        {
            // Defaults put every IR device in filteredIr and split physical devices by
            // IsDataDevice. These are lazy Where queries, so they run when the caller enumerates
            // them.
            filteredIr = allIr;
            filteredSensors = allPhysical.Where(d => d.IsDataDevice);
            filteredControl = allPhysical.Where(d => !d.IsDataDevice);

            // 全て keeps the defaults.
            if (selectedFilterType == "全て")
                return;

            switch (selectedFilterType)
            {
                // マクロ empties all three device sequences.
                case "マクロ":
                    filteredIr = System.Array.Empty<InfraredRemoteDevice>();
                    filteredSensors = System.Array.Empty<SwitchBotDevice>();
                    filteredControl = System.Array.Empty<SwitchBotDevice>();
                    break;

                case "その他":
                    // The same test as hasOtherIr, so その他 shows exactly the IR devices that made
                    // the label appear.
                    filteredIr = allIr.Where(d => !MainIrTypes.Contains(d.RemoteType));
                    filteredSensors = System.Array.Empty<SwitchBotDevice>();
                    filteredControl = System.Array.Empty<SwitchBotDevice>();
                    break;

                // Sensor labels fill only filteredSensors, and the control labels below fill only
                // filteredControl.
                case "温湿度計":
                    filteredIr = System.Array.Empty<InfraredRemoteDevice>();
                    filteredSensors = allPhysical.Where(d => d.IsMeter);
                    filteredControl = System.Array.Empty<SwitchBotDevice>();
                    break;

                case "人感センサー":
                    filteredIr = System.Array.Empty<InfraredRemoteDevice>();
                    filteredSensors = allPhysical.Where(d => d.IsMotionSensor);
                    filteredControl = System.Array.Empty<SwitchBotDevice>();
                    break;

                // Matches the DeviceType "Bot" test used when the ボット label was added.
                case "ボット":
                    filteredIr = System.Array.Empty<InfraredRemoteDevice>();
                    filteredSensors = System.Array.Empty<SwitchBotDevice>();
                    filteredControl = allPhysical.Where(d => d.DeviceType == "Bot");
                    break;

                case "カーテン":
                    filteredIr = System.Array.Empty<InfraredRemoteDevice>();
                    filteredSensors = System.Array.Empty<SwitchBotDevice>();
                    filteredControl = allPhysical.Where(d => d.IsCurtain);
                    break;

                case "ロック":
                    filteredIr = System.Array.Empty<InfraredRemoteDevice>();
                    filteredSensors = System.Array.Empty<SwitchBotDevice>();
                    filteredControl = allPhysical.Where(d => d.IsSmartLock);
                    break;

                case "プラグ":
                    filteredIr = System.Array.Empty<InfraredRemoteDevice>();
                    filteredSensors = System.Array.Empty<SwitchBotDevice>();
                    filteredControl = allPhysical.Where(d => d.IsPlug);
                    break;

                case "ハブ":
                    filteredIr = System.Array.Empty<InfraredRemoteDevice>();
                    filteredSensors = System.Array.Empty<SwitchBotDevice>();
                    filteredControl = allPhysical.Where(d => d.IsHub);
                    break;

                default:
                    // IR labels such as エアコン resolve through the table to their API type. A label
                    // that is neither listed above nor in the table leaves all three defaults
                    // untouched.
                    if (DisplayToApiType.TryGetValue(selectedFilterType, out string apiType))
                    {
                        // The lambda captures apiType and compares it with RemoteType exactly when
                        // the caller enumerates the result.
                        filteredIr = allIr.Where(d => d.RemoteType == apiType);
                        filteredSensors = System.Array.Empty<SwitchBotDevice>();
                        filteredControl = System.Array.Empty<SwitchBotDevice>();
                    }
                    break;
            }
        }
    }
}
