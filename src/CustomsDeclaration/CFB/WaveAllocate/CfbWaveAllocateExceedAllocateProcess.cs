/*
 * Extends the wave exceed-allocation process so that each representative inventory record chosen
 * by the base grouping carries a single produce date and expire date. After the base class groups
 * inventory rows under a representative key, every group is checked to hold one produce date and
 * one expire date, and then those dates are copied onto the key. The check must run before the
 * copy, so that the first row's dates stand for the whole group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO.CacheData;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.CustomsDeclaration.CFB.WaveAllocate
{
    public class CfbWaveAllocateExceedAllocateProcess : WaveAllocateExceedAllocateProcess
    {
        public CfbWaveAllocateExceedAllocateProcess(IWmsWorkContext unity, CacheOwnerInfo ownerInfo, CacheWaveTemplateData waveTemplateData,
            IWaveRelatedData relatedData)
            : base(unity, ownerInfo, waveTemplateData, relatedData)
        {
        }

        protected override Dictionary<vinventory, List<vinventory>> InnerToRepInvs(List<vinventory> invs, LotAttributeDTO trackingLot,
            string[] trackingLotFields)
        {
            var repInvs = base.InnerToRepInvs(invs, trackingLot, trackingLotFields);
            CheckTrackingUnique(repInvs);
            SetRepTrackingFields(repInvs);
            return repInvs;
        }

        private void CheckTrackingUnique(Dictionary<vinventory, List<vinventory>> repInvs)
        {
            foreach (var item in repInvs)
            {
                var skuId = item.Key.SKU_ID;

                // Distinct treats null as its own value, so a group mixing a null date with a set
                // date also fails.
                if (item.Value.Select(n => n.PRODUCE_DATE).Distinct().Count() > 1)
                    throw new Exception($"库存货品{skuId},Tracking fields produce date  are not unique");
                if (item.Value.Select(n => n.EXPIRE_DATE).Distinct().Count() > 1)
                    throw new Exception($"库存货品{skuId},Tracking fields expire date are not unique");
            }
        }

        private void SetRepTrackingFields(Dictionary<vinventory, List<vinventory>> repInvs)
        {
            foreach (var item in repInvs)
            {
                // Safe to take the first row's dates only because CheckTrackingUnique has already
                // shown that all rows in the group share them.
                item.Key.PRODUCE_DATE = item.Value.First().PRODUCE_DATE;
                item.Key.EXPIRE_DATE = item.Value.First().EXPIRE_DATE;
            }
        }
    }
}
