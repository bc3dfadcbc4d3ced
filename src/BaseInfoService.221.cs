/*
 * Distributes shipping waves for one owner and SKU, starting from stock that still has free
 * quantity. The available lots lead to their receipts, then to that SKU's receipt lines, and then
 * to each line's UDF record, which is fetched through a paged dynamic search. Each receipt line is
 * paired with its UDF record, and the pairs are passed on to ShippingWavePlanDistribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.Framework;
using Quantum.Framework.Context;
using Quantum.Framework.WebApp;

using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.BObject;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common.Storage;
using Quantum.FrameWorkCore.Common.Public;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.Contract.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.Contract.Common;
using SCM.Contract.RoleManage;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.Contract;
using Microsoft.IdentityModel.Tokens;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Validation;
using SCM.WMS7.Service.Transaction;
using SCM.WMS7.Service.Abstractions;
using SCM.WMS7.DTO.Api.Response;
namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {





        /// <summary>
        /// Throws BusinessException, and does no distribution, if no free stock exists or if any
        /// matching receipt line lacks a UDF record.
        /// </summary>
        public void ShippingWavePlanDistributeBySku(List<string> waveIds, string ownerId, string skuId, bool isReCalc = false)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            var ownerId_1 = ownerId;
            var skuId_1 = skuId;
            // A row counts as available only while INV_QTY exceeds the other quantities combined;
            // for example, 10 in stock with 4 allocated and 3 picked qualifies (10 > 7), but 10
            // with 10 allocated does not.
            var invLotIds = repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => n.OWNER_ID == ownerId_1 && n.SKU_ID == skuId_1 && n.INV_QTY > (n.ALLOCATED_QTY + n.PICKED_QTY + n.PUTAWAY_QTY + n.HOLD_QTY + n.TAKEUP_QTY), false).Select(n => n.LOT).ToList();
            if (invLotIds.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000209"));
            }
            // The receipt ids are taken from the attributes of those lots and may repeat when
            // several lots come from one receipt.
            var receiptIds = repo.GetQueryableByQuery<lot_attribute>(n => invLotIds.Contains(n.LOT), false).Select(n => n.RECEIPT_ID).ToList();
            // Keeps only the lines of those receipts that carry the requested SKU.
            var receipt_details = repo.GetByQuery<receipt_detail>(n => receiptIds.Contains(n.RECEIPT_ID) && n.SKU_ID == skuId, true, false);
            var parameters = CommonMethod.BuildSearchParameters(receipt_details.Count);
            int index = 0;
            foreach (var receipt_detail in receipt_details)
            {
                // Gives each receipt line its own group name ("udf,0", "udf,1", and so on), which
                // holds that line's RECEIPT_ID and LINE_ID conditions together.
                var groupName = $"udf,{index++}";
                parameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                {
                    Field = "RECEIPT_ID",
                    Value = receipt_detail.RECEIPT_ID,
                    OrGroup = groupName
                });
                parameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                {
                    Field = "LINE_ID",
                    Value = receipt_detail.LINE_ID,
                    OrGroup = groupName
                });
            }
            var receipt_detail_udfs = repo.GetByPage<receipt_detail_udf>(parameters).ToList();
            Dictionary<receipt_detail, receipt_detail_udf> receipt_detail_udf_dict = new Dictionary<receipt_detail, receipt_detail_udf>();
            foreach (var receipt_detail in receipt_details)
            {
                // A UDF record matches only when both RECEIPT_ID and LINE_ID are equal; a single
                // missing record aborts the whole call.
                var receipt_detail_udf = receipt_detail_udfs.FirstOrDefault(n => n.RECEIPT_ID == receipt_detail.RECEIPT_ID && n.LINE_ID == receipt_detail.LINE_ID);
                if (receipt_detail_udf == null)
                {
                    throw new BusinessException($"{C.R("RECEIPT_ID")}:{receipt_detail.RECEIPT_ID},{C.R("LINE_ID")}{receipt_detail.LINE_ID},{C.R("ReviewService_000090")}");
                }
                receipt_detail_udf_dict.Add(receipt_detail, receipt_detail_udf);
            }
            // Passes on the isReCalc flag unchanged.
            ShippingWavePlanDistribute(receipt_detail_udf_dict, waveIds, skuId, isReCalc);
        }
    }
}
