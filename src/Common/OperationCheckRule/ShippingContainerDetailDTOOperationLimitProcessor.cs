/*
 * Supplies shipping container detail lines to the operation-limit checks, keyed by LINE_ID. All
 * requested lines are taken from the one container named by orderId. Each line is turned into a
 * DTO that carries its own copy of the container header. Header conditions are matched per
 * container and then translated to the lines of the matching containers. Detail conditions are run
 * directly on the line DTOs.
 */
using System;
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
    public class ShippingContainerDetailDTOOperationLimitProcessor : OperationLimitAbstratorProcessor<ShippingContainerDetailOperationDTO>
    {
        public ShippingContainerDetailDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, SCM.WMS7.DTO.Other.OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {
            this.relatedData = unity.Resolve<CacheShippingContainerRelatedData>();
        }

        CacheShippingContainerRelatedData relatedData;

        protected override string IdField
        {
            get
            {
                // LINE_ID is numeric in the data but travels as a string id, so it is converted in
                // both directions below.
                return "LINE_ID";
            }
        }

        protected override List<ShippingContainerDetailOperationDTO> GetData(List<string> ids)
        {
            // Only the container named by orderId is loaded, so requested line ids belonging to
            // another container produce no DTO.
            relatedData.Fill(new List<string>() { orderId }, new List<shipping_container>(), new List<shipping_container_detail>());
            relatedData.Register(orderId);
            // Each id must parse as a decimal: "10" becomes 10m, while a non-numeric id makes
            // Convert.ToDecimal throw.
            var lineIds = ids.Select(s => Convert.ToDecimal(s)).ToList();
            return relatedData.GetDetails().Where(w => lineIds.Contains(w.LINE_ID.Value)).Select(s =>
              {
                  ShippingContainerDetailOperationDTO detail = new ShippingContainerDetailOperationDTO();
                  detail.Extend(s);
                  // Each line gets its own newly mapped header object, so changing one line's
                  // header leaves the others unchanged.
                  detail.ShppingContainerDTO = relatedData.GetOrder().Map(new ShippingContainerEditDTO());
                  return detail;
              }).ToList();
        }

        /// <summary>
        /// Results are line ids as strings; a table name other than the two handled below returns
        /// an empty list.
        /// </summary>
        protected override List<string> GetUnPassCalibrationIds(IEnumerable<ShippingContainerDetailOperationDTO> datas, string tableName, QueryModel conditions)
        {
            var ids = new List<string>();
            if (tableName == "SHIPPING_CONTAINER")
            {
                // The header section lives on the DTO property ShppingContainerDTO, and the
                // "SHIPPING_CONTAINER_ID" argument makes the call return container ids.
                var shippingContainerids = GetFilterIds<ShippingContainerEditDTO>(datas, "ShppingContainerDTO", conditions, false, "SHIPPING_CONTAINER_ID");
                if (shippingContainerids.Any())
                {
                    ids = datas.Where(w => shippingContainerids.Contains(w.SHIPPING_CONTAINER_ID)).Select(s => s.LINE_ID.ToString()).ToList();
                }
            }
            else if (tableName == "SHIPPING_CONTAINER_DETAIL")
            {
                ids = datas.AsQueryable().Where(conditions).Select(s => s.LINE_ID.ToString()).ToList();
            }
            return ids;
        }
    }
}
