/*
 * Sizes whole-case pick work for wave pick tasks. It takes lines in the SINGLE_TASK_WHOLE_CASE
 * mode that are not EA lines and groups them by area only, across all customers. ChangeGroup reads
 * AREA_ID from DateGroupKey, the key GroupData built, and loads the area and its active goods-type
 * container that has no customer set. The volume and Area overrides read those fields. Each line
 * counts as one case of its case-pack volume, and AllowPutInSingle is switched off.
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
    public class CalculatorTaskWholeCaseGroup : CalculatorTaskGroupByDataGroupAbstrator
    {
        private v_area_container_list areaContaier;
        private area areaModel;

        public override string PickTaskContainerName => "WavePickTask_CreateWavePickTaskStrategy_000058".R();

        public override string GroupType => "WavePickTask_CreateWavePickTaskStrategy_000059".R();


        public CalculatorTaskWholeCaseGroup(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override List<KeyValuePair<object, List<WavePickTaskInfo>>> GroupData(List<WavePickTaskInfo> processDetails)
        {
            var result = new Dictionary<object, List<WavePickTaskInfo>>();
            // Zones are collected across every customer, so a group can mix customers, and
            // CustomerId returns null to match.
            var zoneIds2 = processDetails.Select(n => n.Loc.ZONE_ID).Distinct().ToList();
            var areas2 = new List<Tuple<string, string>>();
            foreach (var zoneId in zoneIds2)
            {
                var areaId = LocData.GetAreaIdByZoneId(zoneId);
                // An unmapped zone fails the whole grouping with a BusinessException.
                if (string.IsNullOrEmpty(areaId))
                    throw new BusinessException(string.Format("WavePickTask_CreateWavePickTaskStrategy_000060".R(), "ZONE_ID".R(), zoneId, "AREA_ID".R()));
                areas2.Add(new Tuple<string, string>(zoneId, areaId));
            }
            foreach (var g2 in areas2.GroupBy(n => n.Item2))
            {
                var zoneIdInAreas = g2.Select(n => n.Item1).ToArray();
                // Example: zones Z1 and Z2 in area A and Z3 in area B give two keys. {A} holds the
                // Z1 and Z2 lines and {B} holds the Z3 line, with groups sorted by area.
                result.Add(new
                {
                    AREA_ID = g2.Key,
                }, processDetails.Where(n => zoneIdInAreas.Contains(n.Loc.ZONE_ID)).ToList());
            }
            return result.OrderBy(n => ((dynamic)n.Key).AREA_ID).ToList();
        }

        protected override void ChangeGroup()
        {
            string areaId = DateGroupKey.AREA_ID;
            var type = ContainersType.GOOD_TYPE.ToString();
            // Only containers with no customer set are considered, since groups are not split by
            // customer. Unlike the LPN group, no negative volume limit check follows.
            areaContaier = Crud.Get<v_area_container_list>(n => n.AREA == areaId && n.CONTAINER_TYPE == type && string.IsNullOrEmpty(n.CUSTOMER_ID) && "Y" == n.IS_ACTIVE);
            areaModel = Crud.Get<area>(n => n.AREA_ID == areaId);
            if (areaContaier == null)
            {
                var sysCodeSetting = new SysCodeSetting(SysCodeSetting.CONTAINERS_TYPE);
                throw new BusinessException(string.Format("WavePickTask_CreateWavePickTaskStrategy_000061".R(), new object[4]
                {
                "CONTAINER_TYPE".R(),
                sysCodeSetting.GetDetailName(type),
                "AREA_ID".R(),
                areaId
                }));
            }
        }

        /// <summary>
        /// Limit times coefficient, e.g. 1.5 and 0.8 give 1.2, and a missing value on either side
        /// gives 0. ChangeGroup must have set the container first.
        /// </summary>
        public override decimal TotalVolume => areaContaier.CONTAINER_VOLUME_LIMIT.GetValueOrDefault() * areaContaier.CONTAINER_V_L_COEFFICIENT.GetValueOrDefault();
        public override decimal ContainerVolume => areaContaier.CONTAINER_VOLUME_LIMIT.GetValueOrDefault();

        /// <summary>
        /// The quantity is fixed at 1, pairing it with the one-case volume from GetVolume, where
        /// the LPN group passes TaskQty instead.
        /// </summary>
        protected override Tuple<CapacityInfo, decimal> GetCapacityInfo(WavePickTaskInfo d)
        {
            return new Tuple<CapacityInfo, decimal>(new CapacityInfo
            {
                Volume = GetVolume(d)
            }, 1);
        }

        /// <summary>
        /// A whole-case line is sized as one case: the volume of the stock's case pack (a missing
        /// volume counts as zero).
        /// </summary>
        protected override decimal GetVolume(WavePickTaskInfo d)
        {
            return GetCasePackDetail(d.Inv.PACK_ID)?.VOLUME ?? 0;
        }

        protected override bool IsCurrentGroup(WavePickTaskInfo detail)
        {
            // EA lines are left out even when their mode is whole case.
            return detail.Mode == WavePickTaskMode.SINGLE_TASK_WHOLE_CASE && !detail.IsEA;
        }

        protected override bool AllowPutInSingle => false;

        public override area Area => areaModel;

        public override string CustomerId => null;
    }
}
