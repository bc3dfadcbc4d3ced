/*
 * Sizes LPN piece-pick work for wave pick tasks. It takes lines in the SINGLE_TASK_LPN_GROUP_GOODS
 * mode and splits them into groups keyed by customer and area. GroupData builds and sorts those
 * keys. ChangeGroup reads the current key back from DateGroupKey and fills the container, area and
 * customer fields, which the volume, Area and CustomerId overrides then return from. Each line's
 * capacity is the EA pack volume paired with the line's task quantity.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskGroup
{
    public class CalculatorLpnPieceGroup : CalculatorTaskGroupByDataGroupAbstrator
    {
        /// <summary>
        /// Container row chosen by ChangeGroup for the current group. It stays null until
        /// ChangeGroup has run, so TotalVolume and ContainerVolume must not be read before then.
        /// </summary>
        private v_area_container_list areaContaier;
        private area areaModel;
        private string customerId;

        public override string PickTaskContainerName => "WavePickTask_CreateWavePickTaskStrategy_000053".R();

        public override string GroupType => "WavePickTask_CreateWavePickTaskStrategy_000054".R();

        /// <summary>
        /// Usable volume is the limit scaled by the coefficient, e.g. limit 2.0 and coefficient 0.9
        /// give 1.8. A missing value on either side counts as 0 and gives 0.
        /// </summary>
        public override decimal TotalVolume => areaContaier.CONTAINER_VOLUME_LIMIT.GetValueOrDefault() * areaContaier.CONTAINER_V_L_COEFFICIENT.GetValueOrDefault();
        public override decimal ContainerVolume => areaContaier.CONTAINER_VOLUME_LIMIT.GetValueOrDefault();
        public override area Area => areaModel;

        public override string CustomerId => customerId;

        /// <summary>
        /// Pairs the volume of one EA piece with the line's TaskQty, so the quantity, not the
        /// volume, carries the piece count.
        /// </summary>
        protected override Tuple<CapacityInfo, decimal> GetCapacityInfo(WavePickTaskInfo d)
        {
            return new Tuple<CapacityInfo, decimal>(new CapacityInfo
            {
                Volume = GetVolume(d)
            }, d.TaskQty);
        }

        protected override decimal GetVolume(WavePickTaskInfo d)
        {
            var eaPack = GetEAPackDetail(d.Inv.PACK_ID);
            // A missing EA pack stops the whole run with a BusinessException naming the pack, LOT
            // and LOC, instead of sizing the line as zero.
            if (eaPack == null)
                throw new BusinessException(("包装代码[" + d.Inv.PACK_ID + "]不存在或已删除LOT[" + d.Inv.LOT + "]LOC[" + d.Inv.LOC + "]，请检查!").R());
            return eaPack.VOLUME.GetValueOrDefault();
        }

        public CalculatorLpnPieceGroup(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsOneItemOneContainer(WavePickTaskInfo d)
        {
            // Bulk-goods SKUs and EA lines each take a container of their own. All other lines
            // fall back to the base rule.
            if (OwnerData.GetSkuRule(d.Inv.OWNER_ID, d.Inv.SKU_ID).IS_BULK_GOODS == "Y" || d.IsEA)
                return true;
            return base.IsOneItemOneContainer(d);
        }

        protected override List<KeyValuePair<object, List<WavePickTaskInfo>>> GroupData(List<WavePickTaskInfo> processDetails)
        {
            var result = new Dictionary<object, List<WavePickTaskInfo>>();
            // Example: customer C1 with lines in zones Z1 and Z2 (area A) and Z3 (area B) gives
            // two keys. {C1, A} holds the Z1 and Z2 lines, and {C1, B} holds the Z3 line.
            foreach (var g1 in processDetails.GroupBy(n => n.CustomerId))
            {
                var i1 = g1.ToList();
                var zoneIds = i1.Select(n => n.Loc.ZONE_ID).Distinct().ToList();
                var areas = new List<Tuple<string, string>>();
                foreach (var zoneId in zoneIds)
                {
                    var areaId = LocData.GetAreaIdByZoneId(zoneId);
                    // Every zone must map to an area, and one unmapped zone aborts grouping for
                    // all customers.
                    if (string.IsNullOrEmpty(areaId))
                        throw new BusinessException(string.Format("WavePickTask_CreateWavePickTaskStrategy_000055".R(), "ZONE_ID".R(), zoneId, "AREA_ID".R()));
                    areas.Add(new Tuple<string, string>(zoneId, areaId));
                }
                foreach (var g2 in areas.GroupBy(n => n.Item2))
                {
                    var zoneIdInAreas = g2.Select(n => n.Item1).ToArray();
                    result.Add(new
                    {
                        CUSTOMER_ID = g1.Key,
                        AREA_ID = g2.Key,
                    }, i1.Where(n => zoneIdInAreas.Contains(n.Loc.ZONE_ID)).ToList());
                }
            }
            // The keys are anonymous types, so dynamic is used to read their members. Groups come
            // out ordered by area, then customer.
            return result.OrderBy(n => ((dynamic)n.Key).AREA_ID).ThenBy(n => ((dynamic)n.Key).CUSTOMER_ID).ToList();
        }

        protected override void ChangeGroup()
        {
            string areaId = DateGroupKey.AREA_ID;
            customerId = DateGroupKey.CUSTOMER_ID;
            var type = ContainersType.LPN_TYPE.ToString();
            // An active LPN container set up for this customer in the area wins. Otherwise the one
            // with no customer set is used, and if neither exists the run fails.
            var containers = Crud.GetByQuery<v_area_container_list>(n => n.AREA == areaId && n.CONTAINER_TYPE == type && "Y" == n.IS_ACTIVE);
            areaContaier = containers.FirstOrDefault(n => n.CUSTOMER_ID == customerId);
            areaModel = Crud.Get<area>(n => n.AREA_ID == areaId);
            if (areaContaier == null)
            {
                areaContaier = containers.FirstOrDefault(n => string.IsNullOrEmpty(n.CUSTOMER_ID));
            }

            if (areaContaier == null)
            {
                var sysCodeSetting = new SysCodeSetting(SysCodeSetting.CONTAINERS_TYPE);
                throw new BusinessException(string.Format("WavePickTask_CreateWavePickTaskStrategy_000056".R(), new object[6]
                {
                "CUSTOMER_ID".R(),
                customerId,
                "CONTAINER_TYPE".R(),
                sysCodeSetting.GetDetailName(type),
                "AREA_ID".R(),
                areaId
                }));
            }
            // A zero limit passes this check; only a negative one is rejected.
            if (areaContaier.CONTAINER_VOLUME_LIMIT.GetValueOrDefault() < 0) throw new BusinessException(string.Format("WavePickTask_CreateWavePickTaskStrategy_000057".R(), "CONTAINER_ID".R(), areaContaier.CONTAINER_ID, "CONTAINER_VOLUME_LIMIT".R(), areaContaier.CONTAINER_VOLUME_LIMIT));
        }

        protected override bool IsCurrentGroup(WavePickTaskInfo detail)
        {
            return detail.Mode == WavePickTaskMode.SINGLE_TASK_LPN_GROUP_GOODS;
        }
    }
}
