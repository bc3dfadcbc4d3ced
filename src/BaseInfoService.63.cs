/*
 * Removes the given waybill numbers from a shipping order's comma-separated WAYBILL_NO field, then
 * deletes the matching packing detail rows inside a database transaction. Inputs are validated and
 * an operation log entry is written before any data changes. Inside the transaction, the order is
 * updated first. The packing data is then checked so that no removed waybill still has a carton in
 * the detail list. After that, the detail rows whose carton is unlisted are deleted, and the
 * packing's carton total drops by one for each deletion. Any exception rolls back the transaction
 * and is rethrown as a BusinessException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Newtonsoft.Json;
using SCM.WMS7.Model.QueryModel;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.Data;
using Newtonsoft.Json.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Research;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http;
using System.Net.Http.Headers;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.Service.Mobile;
using System.IO.Compression;
using SCM.WMS7.DTO.JdConfig;
using upperModel = SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.AutoDoOutbound;
using SCM.WMS7.Service.AutoDoOutbound;
using SCM.WMS7.Service.Analysis;
using SCM.WMS7.DTO.KerryConfig;
using Quantum.Framework.ServiceProxy;
using SCM.WMS7.DTO.PtlConfig;
using SCM.WMS7.Service.Common.WebAPI;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;
using Convert = System.Convert;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息配置
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 删除箱外单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="waybillNoList"></param>
        public void DeleteWaybillNo(string shippingOrderId, List<string> waybillNoList)
        {
            // Amount subtracted from TOTAL_CARTON_COUNT for every deleted packing detail row.
            int num = 1;
            if (string.IsNullOrEmpty(shippingOrderId))
            {
                throw new BusinessException(C.R("ReviewService_000008"));
            }

            if (waybillNoList == null || !waybillNoList.Any())
            {
                throw new BusinessException(C.R("CustomizationWebApiService_000156"));
            }

            var unitrepository = unity.Resolve<CrudRepositoryBase>();
            var work = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var outboundMethod = unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>();
            var shippingOrderModel = unitrepository.Get<shipping_order>(p => p.SHIPPING_ORDER_ID == shippingOrderId);
            var cs = unity.Resolve<ReviewService>();
            if (shippingOrderModel == null)
            {
                throw new BusinessException(C.R("VAS_000265"));
            }

            // An order with no stored waybills has nothing to remove, so the method returns
            // without logging or writing.
            if (string.IsNullOrEmpty(shippingOrderModel.WAYBILL_NO))
            {
                return;
            }

            var waybillNoArr = shippingOrderModel.WAYBILL_NO.Split(',').ToList();
            // Except yields distinct values, so stored "A,B,C" minus ["B"] gives ["A","C"]; a
            // repeated stored value such as "A,A" also collapses to one entry.
            var newWaybillNoList = waybillNoArr.Except(waybillNoList).ToList();
            // Equal counts mean none of the requested waybills were stored, so nothing is logged
            // or saved.
            if (waybillNoArr.Count == newWaybillNoList.Count)
            {
                return;
            }

            // The log text carries the old and new waybill counts, for example "3 -> 2".
            outboundMethod.ShippingOrderOperationNew(shippingOrderModel.SHIPPING_ORDER_ID, "", "Outbound_000112", "{1}" + waybillNoArr.Count + " -> " + newWaybillNoList.Count, "OutboundInfoService_000392", unity, _unitofWork);
            // Rejoined with a bare comma to match the Split above.
            shippingOrderModel.WAYBILL_NO = string.Join(",", newWaybillNoList);
            //更新箱单表上的WaybillNo
            var transaction = work.DataContext.Database.BeginTransaction();
            try
            {
                AutoFillModelData(shippingOrderModel);
                unitrepository.Update(shippingOrderModel);
                // The order's new waybill list is committed here, before the packing checks that
                // can still throw.
                _unitofWork.Commit(true);
                //根据waybillNo查找对应的箱单数据，如果存在则删除
                shipping_packing shippingPackModel = unitrepository.Get<shipping_packing>(p => p.SHIPPING_ORDER_ID == shippingOrderId);
                if (shippingPackModel != null)
                {
                    var packDetailListModelList = unitrepository.GetByQuery<shipping_packing_detail_list>(p => p.SHIPPING_PACKING_ID == shippingPackModel.SHIPPING_PACKING_ID);
                    var packDetailModelList = unitrepository.GetByQuery<shipping_packing_detail>(p => p.SHIPPING_PACKING_ID == shippingPackModel.SHIPPING_PACKING_ID);
                    var cartonList = packDetailListModelList.Select(p => p.CARTON_NO).Distinct().ToList();
                    // Collects waybills whose detail row's carton also appears in the packing
                    // detail list table.
                    var hasCartonWayBillNoList = packDetailModelList.Where(p => cartonList.Contains(p.CARTON_NO)).Select(p => p.WAYBILL_NO).ToList();
                    var errorWayBill = waybillNoList.Where(p => hasCartonWayBillNoList.Contains(p)).ToList();
                    // One such waybill makes the whole call fail, naming all offending waybills,
                    // and the catch rolls back the transaction.
                    if (errorWayBill != null && errorWayBill.Any())
                    {
                        throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000157"), string.Join(", ", errorWayBill)));
                    }
                    foreach (var waybillNo in waybillNoList)
                    {
                        // Only the first detail row carrying each waybill is considered.
                        var packDetailModel = packDetailModelList.FirstOrDefault(p => p.SHIPPING_PACKING_ID == shippingPackModel.SHIPPING_PACKING_ID &&
                    p.WAYBILL_NO == waybillNo);
                        // A row is deleted only when its carton is absent from the detail list.
                        // For example, a packing with 5 cartons that loses two rows ends at 3.
                        if (packDetailModel != null && !packDetailListModelList.Any(p => p.SHIPPING_PACKING_ID == shippingPackModel.SHIPPING_PACKING_ID &&
                        p.CARTON_NO == packDetailModel.CARTON_NO))
                        {
                            unitrepository.Delete(packDetailModel);
                            shippingPackModel.TOTAL_CARTON_COUNT -= num; //总箱数据删除一条
                            AutoFillModelData(shippingPackModel);
                            unitrepository.Update(shippingPackModel);
                        }
                    }
                }


                // Both commits must succeed for the change to stand; a failure in either reaches
                // the rollback.
                work.Commit();
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // Callers receive only the message text, not the original exception type.
                throw new BusinessException(ex.Message);
            }
            finally
            {
                // Dispose runs whether the call commits or rolls back.
                if (transaction != null)
                {
                    transaction.Dispose();
                }
            }
        }


    }
}
