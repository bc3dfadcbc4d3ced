/*
 * Builds load-order snapshots for the operation-limit checks. For each ID it fetches the load's
 * edit DTO from the load order service and attaches an owner ID taken from the load's first detail
 * line.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class LoadDTOOperationLimitProcessor :
        OperationLimitAbstratorProcessor<LoadOperationDTO>
    {
        public LoadDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, SCM.WMS7.DTO.Other.OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {
            this.loadOrderService = unity.Resolve<ILoadOrderService>();
        }

        private ILoadOrderService loadOrderService;
        protected override string IdField => "LOAD_ID";

        protected override List<LoadOperationDTO> GetData(
            List<string> ids)
        {
            return ids.Select(n =>
            {
                var obj = new LoadOperationDTO();
                var data = loadOrderService.GetLoadOrderEditDTOById(n);
                obj.Extend(data);
                // OWNER_ID is null when GetDetails returns null or no lines. The Where below drops
                // such loads, along with those whose owner is empty, so the result can be shorter
                // than ids.
                obj.OWNER_ID = loadOrderService.GetDetails(n)?.FirstOrDefault()?.OWNER_ID;
                return obj;
            }).Where(x=>!string.IsNullOrEmpty(x.OWNER_ID)).ToList();
        }
    }
}
