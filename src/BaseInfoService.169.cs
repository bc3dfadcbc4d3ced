/*
 * Picks a putaway location for a pallet on a receipt line. It first checks that the pallet has
 * unallocated stock, that the receipt line's lot has an external lot, and that the SKU's group 1
 * matches the category of at least one location. It then runs CalcPutawayLocProcessor, limited to
 * locations of that category and told how much of the line is already put away. Before returning
 * the processor's location, it checks every location in the chosen group and column. Each failure
 * throws an exception whose message comes from C.R.
 */
using Dapper;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.Configuration;
using Quantum.FrameWorkCore.Container;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.IOC;
using Quantum.FrameWorkCore.Json;
using Quantum.FrameWorkCore.Logger;
using Quantum.FrameWorkCore.Message;
using Quantum.FrameWorkCore.MvcApp.BaseClass;
using Quantum.FrameWorkCore.ProcessFlow;
using Quantum.FrameWorkCore.ProcessFlow.Processors;
using Quantum.FrameWorkCore.Security;
using Quantum.FrameWorkCore.UserContext;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.RoleManage;
using SCM.Contract.WebApi.Outbound;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.BasicParam;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WMS7;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api.Outbound;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Data;
using SCM.WMS7.Service.Common.Processor.Customized.Jalvovik;
using SCM.WMS7.Service.Common.Processor.Facility;
using SCM.WMS7.Service.Extend;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService,
        IBaseInfoService,
        IInternalBaseInfoService
    {
        /// <summary>
        /// Returns the first location of the suggested group, and sets HalfFlag to the processor's
        /// value. HalfFlag is assigned before the empty-result check, so it is never left unset
        /// when the method returns normally.
        /// </summary>
        private string GetPutTaskLoc(putaway_detail putawayDetail, string lpnId, out decimal? HalfFlag)
        {
            var service = unity.Resolve<CalcPutawayLocProcessor>();

            var receiptData = unity.Resolve<ReceiptRelatedData>();
            receiptData.Register(putawayDetail.RECEIPT_ID);
            receiptData.RegisterDetail(putawayDetail.RECEIPT_LINE_ID.Value);

            var dao = unity.Resolve<CrudRepositoryBase>();

            var ownerInfo = unity.Resolve<CacheOwnerInfo>();

            // 判断托盘是否存在
            var lpn = dao.GetByQuery<inv_lot_loc_lpn_case>(x =>
                x.LPN_ID == lpnId
                && x.ALLOCATED_QTY == 0);
            // The pallet counts as present only if it has at least one inventory row with
            // ALLOCATED_QTY equal to 0.
            if (lpn == null || !lpn.Any())
            {
                throw new Exception(string.Format(C.R("WebApiOutboundService_000014"), lpnId));
            }
            var detLot = dao.Get<receipt_detail_lot>(r =>
                r.RECEIPT_ID == putawayDetail.RECEIPT_ID
                && r.LINE_ID == putawayDetail.RECEIPT_LINE_ID);
            // The external lot is required here, before the lot is mapped into the search
            // parameters below.
            if (null == detLot || string.IsNullOrEmpty(detLot.EXTERNAL_LOT))
            {
                throw new Exception(string.Format(C.R("WebApiOutboundService_000015"), putawayDetail.RECEIPT_ID, putawayDetail.RECEIPT_LINE_ID));
            }

            var skuRule = ownerInfo.GetSkuRule(putawayDetail.SKU_OWNER_ID, putawayDetail.SKU_ID);
            if (string.IsNullOrWhiteSpace(skuRule.SKU_GROUP1))
            {
                throw new Exception(string.Format(C.R("物料代码{0}对应的货品组1维护错误，请检查!"), skuRule.SKU_ID));
            }

            // Group 1 is used as a location category, so some location must carry that category or
            // the search below could never match.
            if (dao.Get<location>(p => p.LOC_CATEGORY_SC == skuRule.SKU_GROUP1) == null)
            {
                throw new Exception(string.Format(C.R("物料代码{0}对应的货品组1维护错误，请检查!"), skuRule.SKU_ID));
            }

            //查找推荐货位组
            var param = new PutawayLocInfo
            {
                OwnerId = putawayDetail.SKU_OWNER_ID,
                SkuId = putawayDetail.SKU_ID,
                Lot = WmsAutoMapper.Mapper.Map<receipt_detail_lot, LotAttributeDTO>(detLot),
                FilterWhere = String.Format(@" AND L.LOC_CATEGORY_SC='{0}' ", skuRule.SKU_GROUP1.Replace("'", "''"))
            };
            receiptData.GetDetailLot();

            // Adds up PUTAWAY_QTY over every putaway detail of the same receipt line, and an empty
            // or null sum becomes 0. For example, details of 5 and 3 give 8.
            decimal receiptedQty = dao.GetQueryableByQuery<putaway_detail>(n => n.RECEIPT_ID == putawayDetail.RECEIPT_ID && n.RECEIPT_LINE_ID == putawayDetail.RECEIPT_LINE_ID)
                .Sum(n => n.PUTAWAY_QTY) ?? 0;

            service.SetReceiptInfo(putawayDetail.RECEIPT_ID, putawayDetail.RECEIPT_LINE_ID.Value, receiptedQty);
            service.SetIsCheckLocGroupEnableByLoc(false);
            service.Exceute(param);

            HalfFlag = service.HalfFlag;
            var Loc = service.Loc;     //货位组下的首货位

            if (service.LocModel == null || string.IsNullOrEmpty(Loc))
            {
                throw new Exception(string.Format(C.R("托盘{0}未找到空货位组!"), lpnId));
            }

            // Loads all locations that share the suggested location's group and column, ordered by
            // PT_LOGICAL_LOC, so the first bad one reported below follows that order.
            List<location> locList = dao.GetQueryableByQuery<location>(n => n.LOC_GROUP == service.LocModel.LOC_GROUP && n.COLUMN == service.LocModel.COLUMN)
                .OrderBy(n => n.PT_LOGICAL_LOC)
                .ToList();
            // The whole group must be usable: each location needs IS_ACTIVE "Y" and STATUS "OK",
            // or the pallet is refused.
            if (locList.Any(x => x.IS_ACTIVE != "Y" || x.STATUS != "OK"))
            {
                throw new Exception(string.Format(C.R("托盘{0}请求的空货位组{1}下面的货位{2}的货位状态不正确!"), lpnId
                    , service.LocModel.LOC_GROUP, locList.FirstOrDefault(x => x.IS_ACTIVE != "Y" || x.STATUS != "OK")?.LOC));
            }
            return Loc;
        }
    }
}
