/*
 * Supplies shipping container data to the operation-limit checks, keyed by container id. For each
 * id it switches the shared container cache to that container. It then builds a DTO from the
 * header, its owner and its mapped detail lines. Header conditions are run directly against the
 * DTOs; detail conditions go through the Details list.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class ShippingContainerDTOOperationLimitProcessor : OperationLimitAbstratorProcessor<ShippingContainerOperationDTO>
    {
        public ShippingContainerDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, SCM.WMS7.DTO.Other.OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {
            // The same cache instance is refilled for every GetData call made on this processor.
            this.relatedData = unity.Resolve<CacheShippingContainerRelatedData>();
        }

        CacheShippingContainerRelatedData relatedData;

        protected override string IdField
        {
            get
            {
                return "SHIPPING_CONTAINER_ID";
            }
        }

        protected override List<ShippingContainerOperationDTO> GetData(List<string> ids)
        {
            // Fill loads every requested container at once; Register then selects one before
            // GetOrder and GetDetails read it.
            relatedData.Fill(ids, new List<shipping_container>(), new List<shipping_container_detail>());
            return ids.Select(orderId =>
                {
                    relatedData.Register(orderId);
                    ShippingContainerOperationDTO model = new ShippingContainerOperationDTO()
                    {
                        OWNER_ID = relatedData.GetDetails().FirstOrDefault()?.OWNER_ID
                    };
                    // Extend puts the container header's fields onto the DTO, including the
                    // SHIPPING_CONTAINER_ID used later to report matches.
                    model.Extend(relatedData.GetOrder());
                    model.Details = relatedData.GetDetails().Map(new List<ShippingContainerDetailEditDTO>());
                    return model;
                }).ToList();
        }

        protected override List<string> GetUnPassCalibrationIds(IEnumerable<ShippingContainerOperationDTO> datas, string tableName, QueryModel conditions)
        {
            var ids = new List<string>();
            if(tableName=="SHIPPING_CONTAINER")
            {
                // Header conditions are applied to the DTOs themselves through the dynamic query
                // Where, so they are expected to name fields of ShippingContainerOperationDTO.
                ids = datas.AsQueryable().Where(conditions).Select(s=>s.SHIPPING_CONTAINER_ID).ToList();
            }
            else if(tableName == "SHIPPING_CONTAINER_DETAIL")
            {
                // The table name SHIPPING_CONTAINER_DETAIL maps to the DTO property "Details";
                // true marks it as a list section. Any other table name returns an empty list.
                ids = GetFilterIds<ShippingContainerDetailEditDTO>(datas, "Details", conditions,true);
            }
            return ids;
        }
    }
}
