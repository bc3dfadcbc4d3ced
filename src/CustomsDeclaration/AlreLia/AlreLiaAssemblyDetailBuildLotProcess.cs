/*
 * Sets lot attributes and an LPN on each assembly detail from the picks behind it. BuildLot
 * registers the assembly id of the first pick of the first detail in relatedData and stops if no
 * order is found. For each detail it then takes the earliest produce and expire dates among the
 * lots of its picks, and sets the external lot to the order's ASSEMBLY_ID. GenerateLpn runs last
 * because it reads that external lot. lotData holds one current lot, so each lookup registers a
 * lot and then reads it back.
 */
using SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;
using static SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor.BuildDetailProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public class AlreLiaAssemblyDetailBuildLotProcess : IAssemblyDetailBuildLotProcess
    {
        private CacheLotData lotData;

        private IAssemblyOrderRelatedData relatedData;

        public AlreLiaAssemblyDetailBuildLotProcess(CacheLotData lotData, IAssemblyOrderRelatedData relatedData)
        {
            this.lotData = lotData;
            this.relatedData = relatedData;
        }

        public void BuildLot(List<AssemblyDetailList> data)
        {
            if (data.Count == 0)
            {
                return;
            }
            // The first detail needs at least one pick, or Keys.First throws; every detail is
            // treated as part of that one assembly order.
            relatedData.Register(data.First().Picks.Keys.First().ASSEMBLY_ID);
            
            if(relatedData?.GetOrder() == null)
            {
                return;
            }

            foreach (var d in data)
            {
                // A missing lot is created so the dates and external lot can be written.
                if (d.Detail.Lot == null)
                {
                    d.Detail.Lot = new LotAttributeEditDTO();
                }
                var lot = d.Detail.Lot;
                var picks = d.Picks.Keys.ToList();
                // A pick whose lot is missing or has no date is skipped; if no pick has one, the
                // date is null.
                lot.PRODUCE_DATE = GetEarliestProductDate(picks);
                lot.EXPIRE_DATE = GetEarliestExpireDate(picks);
                lot.EXTERNAL_LOT = relatedData.GetOrder().ASSEMBLY_ID;// 流水号

                // Must follow the lot assignment, since the LPN is built from EXTERNAL_LOT.
                GenerateLpn(d);
            }
        }

        private void GenerateLpn(AssemblyDetailList d)
        {
            if (d.Detail == null)
            {
                return;
            }
            if (d.Detail.Inv == null)
            {
                // An empty key is created so that LPN_ID can be set on it.
                d.Detail.Inv = new InvKeyDTO(null, null, null, null);
            }
            // With SKU_ID "S1", EXTERNAL_LOT "A100" and a null LOT_ATTR09 this gives "S1/A100/",
            // because concatenation treats null as empty.
            d.Detail.Inv.LPN_ID = relatedData.GetOrder().SKU_ID + "/" + d.Detail.Lot.EXTERNAL_LOT + "/" + d.Detail.Lot.LOT_ATTR09;
        }


        private DateTime? GetEarliestProductDate(List<assembly_pick_detail> picks)
        {
            return picks.Select(n =>
            {
                // Register switches the cache to this pick's lot, and GetLot returns that lot or
                // null.
                lotData.Register(n.LOT);
                return lotData.GetLot();
            }).Where(n => n != null && n.PRODUCE_DATE != null)
                .OrderBy(n => n.PRODUCE_DATE).Select(n => n.PRODUCE_DATE)
                .FirstOrDefault();
        }

        private DateTime? GetEarliestExpireDate(List<assembly_pick_detail> picks)
        {
            return picks.Select(n =>
            {
                lotData.Register(n.LOT);
                return lotData.GetLot();
            }).Where(n => n != null && n.EXPIRE_DATE != null)
                .OrderBy(n => n.EXPIRE_DATE).Select(n => n.EXPIRE_DATE)
                .FirstOrDefault();
        }
    }
}
