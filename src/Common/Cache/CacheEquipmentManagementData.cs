/*
 * Caches equipment records and their work bench settings by equipment code for the life of the
 * instance, and turns each module's stored page configuration into its settings DTO.
 * RegisterEquipment loads any codes not yet in the map with one query, and GetEquipment calls it
 * for a single code on a miss. GetWorkBenchSettings loads all settings rows for a code once. The
 * four config getters pick one row from that list by module, and for inbound also by work bench
 * order type, then deserialize its PAGE_CONFIG JSON.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.DynamicExpressionApi;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.WorkBench;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Repository;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheEquipmentManagementData : IActiveOnly
    {
        private readonly IWmsWorkContext _unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheEquipmentManagementData(IWmsWorkContext unity)
        {
            this._unity = unity;
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._equipmentMap = new Dictionary<string, equipment_management>();
            this.workBenchSettings = new Dictionary<string, List<equipment_work_bench_setting>>();
        }
        protected CrudRepositoryBase _repo;

        /// <summary>
        /// Maps each requested code to its record, or to null when the query found none; a null
        /// entry still counts as cached, so an unknown code is not queried again.
        /// </summary>
        private Dictionary<string, equipment_management> _equipmentMap;

        private QueryModel appendCondition;

        private Dictionary<string, List<equipment_work_bench_setting>> workBenchSettings;
        /// <summary>
        /// 获取设备
        /// </summary>
        public equipment_management GetEquipment(string equipmentCode)
        {
            if (string.IsNullOrEmpty(equipmentCode))
                return null;

            if (!_equipmentMap.ContainsKey(equipmentCode))
            {
                RegisterEquipment(equipmentCode);
            }

            // Example: GetEquipment("E1") with no row for E1 stores E1 → null and returns null,
            // and the next call returns null from the map without a query.
            return _equipmentMap[equipmentCode];
        }
        /// <summary>
        /// 登记设备
        /// </summary>
        public void RegisterEquipment(params string[] equipmentCodes)
        {
            // Called with no codes, there is nothing to query.
            if (equipmentCodes.Length == 0)
            {
                return;
            }

            List<string> newEquipmentCodes = new List<string>();

            foreach (var code in equipmentCodes)
            {
                // Skips codes already mapped and repeats within the call:
                // RegisterEquipment("A","B","A") with A already cached queries only B.
                if (_equipmentMap.ContainsKey(code) || newEquipmentCodes.Contains(code))
                {
                    continue;
                }

                newEquipmentCodes.Add(code);
            }

            if (newEquipmentCodes.Count > 0)
            {
                // One query covers all new codes; each code is then matched to its row in the
                // result, and the first match wins if several rows share a code.
                var result = _repo.GetByQuery<equipment_management>(n => newEquipmentCodes.Contains(n.EQUIPMENT_CODE), true, false);

                foreach (var code in newEquipmentCodes)
                {
                    var equip = result.FirstOrDefault(n => n.EQUIPMENT_CODE == code);
                    // Every new code is added, found or not, which lets GetEquipment index the map
                    // afterwards without a missing-key error.
                    _equipmentMap.Add(code, equip);
                }
            }

        }
        /// <summary>
        /// 获取设备的工作台配置
        /// </summary>
        public List<equipment_work_bench_setting> GetWorkBenchSettings(string equipmentCode)
        {
            if (string.IsNullOrEmpty(equipmentCode))
                return null;

            if (!workBenchSettings.ContainsKey(equipmentCode))
            {
                // The list is stored even when empty, so a code with no settings is queried only
                // once.
                var result = _repo.GetByQuery<equipment_work_bench_setting>(e => e.EQUIPMENT_CODE == equipmentCode);

                workBenchSettings.Add(equipmentCode, result);
            }

            return workBenchSettings[equipmentCode];
        }
        /// <summary>
        /// 设备的拣货工作台配置
        /// </summary>
        public SortingWorkBenchConfigEditDTO GetPickWorkBenchConfig(string equipmentCode)
        {
            // Returns null when the code is null or empty or has no Shipping-module row; the first
            // matching row wins.
            var pickSetting = GetWorkBenchSettings(equipmentCode)?.FirstOrDefault(f => f.MODULE == Module.Shipping.Code());

            if (pickSetting == null)
            {
                return null;
            }

            // The JSON is deserialized anew on each call, so every caller gets its own DTO.
            return JsonConvert.DeserializeObject<SortingWorkBenchConfigEditDTO>(pickSetting.PAGE_CONFIG);
        }
        /// <summary>
        /// 设备的收货工作台配置
        /// </summary>
        public PutawayWorkBenchConfigEditDTO GetPutawayWorkBenchConfig(string equipmentCode)
        {
            // BillPutAway rows serve the receiving work bench, while
            // GetPutawayTaskDetailWorkBenchConfig selects PutAwayTask rows from the same module.
            var putawaySetting = GetWorkBenchSettings(equipmentCode)?.FirstOrDefault(f => f.MODULE == Module.InboundManagement.Code()
            && f.TYPE == WorkBenchOrderType.BillPutAway.Code());

            if (putawaySetting == null)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<PutawayWorkBenchConfigEditDTO>(putawaySetting.PAGE_CONFIG);
        }
        /// <summary>
        /// 设备的上架工作台配置
        /// </summary>
        public PutawayWorkBenchConfigEditDTO GetPutawayTaskDetailWorkBenchConfig(string equipmentCode)
        {
            var putawaySetting = GetWorkBenchSettings(equipmentCode)?.FirstOrDefault(f => f.MODULE == Module.InboundManagement.Code()
            && f.TYPE == WorkBenchOrderType.PutAwayTask.Code());

            if (putawaySetting == null)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<PutawayWorkBenchConfigEditDTO>(putawaySetting.PAGE_CONFIG);
        }
        /// <summary>
        /// 设备的补货工作台配置
        /// </summary>
        public ReplenishmentWorkBenchConfigEditDTO GetReplenishmentWorkBenchConfig(string equipmentCode)
        {
            // Replenishment settings are found by the Ledger module alone, without a type filter.
            var replenishmentSetting = GetWorkBenchSettings(equipmentCode)?.FirstOrDefault(f => f.MODULE == Module.Ledger.Code());

            if (replenishmentSetting == null)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<ReplenishmentWorkBenchConfigEditDTO>(replenishmentSetting.PAGE_CONFIG);
        }

        /// <summary>
        /// 仅可用的
        /// </summary>
        public void SetActiveOnly()
        {
            if (appendCondition == null)
            {
                appendCondition = new QueryModel();
            }

            appendCondition.Items.Add(new ConditionItem
            {
                Field = nameof(equipment_management.EQUIPMENT_STATE),
                Value = "10"
            });
        }

    }
}
