/*
 * Loads wave detail rows from v_wave_detail_list for the operation-limit checks, keyed by shipping
 * order id rather than by a wave detail id.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Util;
using Quantum.Framework;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class WaveDetailDTOOperationLimitProcessor : OperationLimitAbstratorProcessor<WaveDetailQueryDTO>
    {
        public WaveDetailDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {

        }

        protected override string IdField => "SHIPPING_ORDER_ID";

        protected override List<WaveDetailQueryDTO> GetData(List<string> ids)
        {
            // Every view row whose SHIPPING_ORDER_ID is in ids becomes a DTO, so one order can
            // yield several. Result blocks until the query completes.
            return WmsAutoMapper.Mapper.Map<List<v_wave_detail_list>, List<WaveDetailQueryDTO>>(repo.GetByQueryAsync<v_wave_detail_list>(x => ids.Contains(x.SHIPPING_ORDER_ID),true,true).Result);
        }
    }
}
