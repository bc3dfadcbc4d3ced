/*
 * Assembles one ShippingOperationDTO per shipping order id for the operation-limit checks. Each
 * one combines the order, its detail UDFs, pick details and history records, read from a
 * CacheShippingOrderRelatedData resolved from the work context. GetData fills that cache once for
 * all ids and then registers each order before reading from it. GetUnPassCalibrationIds maps each
 * checked table name to the matching DTO type and passes it to GetFilterIds.
 */
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Util;
using Quantum.Framework;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class ShippingDTOOperationLimitProcessor : OperationLimitAbstratorProcessor<ShippingOperationDTO>
    {
        public ShippingDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {
            this.shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }


        //出货指令会根据出货单来访问
        private CacheShippingOrderRelatedData shippingRelatedData;
        /// <summary>
        /// GetData sets SHIPPING_ORDER_ID on every DTO it builds, so the ids handed to it are
        /// shipping order ids.
        /// </summary>
        protected override string IdField => "SHIPPING_ORDER_ID";

        protected override List<ShippingOperationDTO> GetData(List<string> ids)
        {
            // The cache is filled once for the whole id list. Each Register below selects one
            // order inside it, so Register must run before BuildOrderDTO and the Get calls in
            // every iteration.
            shippingRelatedData.Fill(ids, new List<shipping_order>(), null, null, null, new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>(), null, null, new List<shipping_pick_detail>(), new List<shipping_detail_history>());
            return ids.Select(orderId =>
            {
                shippingRelatedData.Register(orderId);

                var result = new ShippingOperationDTO();

                result.SHIPPING_ORDER_ID = orderId;
                result.OWNER_ID = shippingRelatedData.BuildOrderDTO().OWNER_ID;
                result.SHIPPING_ORDER = shippingRelatedData.BuildOrderDTO();

                // Detail UDFs are read without a predicate, while picks and history below are
                // narrowed to orderId explicitly.
                var shippingDetailUdfs = shippingRelatedData.GetDetailUdfs();
                result.SHIPPING_DETAIL_UDF = shippingDetailUdfs.Map<List<shipping_detail_udf>, List<ShippingOrderDetailUdfEditDTO>>();

                var picks = shippingRelatedData.GetPicks(x => x.SHIPPING_ORDER_ID == orderId);
                result.SHIPPING_PICK_DETAIL = picks.Map<List<shipping_pick_detail>, List<ShippingPickDetailQueryDTO>>();

                var history = shippingRelatedData.GetShippingHistoryDetails(x=>x.SHIPPING_ORDER_ID == orderId);
                result.SHIPPING_DETAIL_HISTORY = history.Map<List<shipping_detail_history>, List<ShippingDetailHistoryQueryDTO>>();

                return result;
            }).ToList();
        }

        protected override List<string> GetUnPassCalibrationIds(IEnumerable<ShippingOperationDTO> datas, string tableName, QueryModel conditions)
        {
            var result = new List<string>();
            // Reflection looks for a property of exactly this name, and a table name with no such
            // property yields an empty list. A name that is a property but has no branch below,
            // such as OWNER_ID, also yields an empty list.
            if (typeof(ShippingOperationDTO).GetProperty(tableName) is null)
            {
                return result;
            }
            if (tableName == "SHIPPING_ORDER")
            {
                result = GetFilterIds<ShippingOrderEditDTO>(datas, tableName, conditions);
            }
            else if (tableName == "SHIPPING_DETAIL_UDF")
            {
                // The three detail tables are list properties, so they are checked with checkList
                // true, while SHIPPING_ORDER above is a single object.
                result = GetFilterIds<ShippingOrderDetailUdfEditDTO>(datas, tableName, conditions, checkList: true);
            }
            else if (tableName == "SHIPPING_PICK_DETAIL")
            {
                result = GetFilterIds<ShippingPickDetailQueryDTO>(datas, tableName, conditions, checkList: true);
            }
            else if (tableName == "SHIPPING_DETAIL_HISTORY")
            {
                result = GetFilterIds<ShippingDetailHistoryQueryDTO>(datas, tableName, conditions, checkList: true);
            }
            return result;
        }
    }
}
