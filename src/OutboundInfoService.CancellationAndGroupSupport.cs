/*
 * Holds three outbound-order operations. The first flags a shipping order for appointment when a
 * configured constraint's conditions pass. The second restores cancelled orders to New, together
 * with their detail, pick, stockup and process rows. The third groups orders one at a time, each
 * in its own database transaction, and records a result per order. All of them get repositories
 * from the work context and save through a shared unit of work that is committed explicitly.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.WebWork.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.List;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cloud.ModelDTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.OrderConstraint;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Othen;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Sets IS_APPOINTMENT to "Y" on the order's trade partner row and on the DTO, but only if
        /// every table group of the constraint passes. Any missing setting, constraint, detail row,
        /// vendor, customer or failed check returns early and changes nothing.
        /// </summary>
        void TrySetIsAppointment(ShippingOrderEditDTO shippingOrderEditDto, DTO_LOGIN_USER_INFO user, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, bool isCommit = true)
        {
            //OMS的系统约束还是以OMS的为主
            if (shippingOrderEditDto.ORDER_FROM_SC != "OMS")
            {
                // The setting value is the id of the constraint to apply. A blank value means no
                // appointment rule is configured.
                string constraintId = CacheSysSetting.GetSettingValue(unity, "SYS-10112", null, false);
                if (string.IsNullOrWhiteSpace(constraintId))
                {
                    return;
                }
                // Only an active constraint counts. An inactive one behaves as if no constraint
                // existed.
                var constraint = unity.Resolve<CrudRepository<constraints>>().Get(x => x.CONSTRAINT_ID == constraintId && x.IS_ACTIVE == "Y", false);
                if (constraint == null)
                    return;   //没有这个系统约束 默认不预约
                string[] tables = new string[] { "SHIPPING_ORDER", "VENDOR", "CUSTOMER" };
                // Only detail rows for these three tables are read. Rows for any other table are
                // ignored.
                var listConstraintsDetail = unity.Resolve<CrudRepository<constraints_detail>>().GetByQuery(x => x.CONSTRAINT_ID == constraintId && tables.Contains(x.TABLE_NAME_SC), true);
                if (listConstraintsDetail.Count == 0)
                    return;
                // Rows are grouped by table name, and each group is checked against its own
                // record. A table with no rows is not checked at all. For example, with rows only
                // for SHIPPING_ORDER and CUSTOMER, no vendor is ever looked up.
                foreach (KeyValuePair<string, List<constraints_detail>> item in listConstraintsDetail.ToLookup(x => x.TABLE_NAME_SC).ToDictionary(x => x.Key, x => x.ToList()))
                {
                    // Each detail row becomes one condition. LINE_ID gives the sort order, and
                    // CONDITIONS feeds both Group and Logic.
                    List<ConditionSetting> conditions = item.Value.Select(n => new ConditionSetting()
                    {
                        SortId = Convert.ToInt32(n.LINE_ID),
                        Table = n.TABLE_NAME_SC,
                        Field = n.TABLE_FIELD,
                        Op = n.OPERATOR,
                        Val = n.VALUE,
                        Group = n.CONDITIONS,
                        Logic = n.CONDITIONS,
                    }).ToList();
                    if (item.Key == "SHIPPING_ORDER")
                    {
                        //判断是否满足预约条件
                        ConditionProcessor<ShippingOrderEditDTO> conditionProcessor_vendor = new ConditionProcessor<ShippingOrderEditDTO>(unity);
                        conditionProcessor_vendor.Init(conditions);
                        conditionProcessor_vendor.SetData(new List<ShippingOrderEditDTO>() { shippingOrderEditDto });
                        if (!conditionProcessor_vendor.IsSatisfyCondition())
                            return;
                    }
                    if (item.Key == "VENDOR")
                    {
                        //先获取这条数据对应的供应商
                        VendorEditDTO vendor = unity.Resolve<BaseDataServiceEx>().GetEditModel<vendor, VendorEditDTO>(x => x.VENDOR_ID == shippingOrderEditDto.RETURN_VENDOR_ID);
                        if (vendor == null)
                            return;
                        //判断是否满足预约条件
                        ConditionProcessor<VendorEditDTO> conditionProcessor_vendor = new ConditionProcessor<VendorEditDTO>(unity);
                        conditionProcessor_vendor.Init(conditions);
                        conditionProcessor_vendor.SetData(new List<VendorEditDTO>() { vendor });
                        if (!conditionProcessor_vendor.IsSatisfyCondition())
                            return;
                    }
                    if (item.Key == "CUSTOMER")
                    {
                        //先获取这条数据对应的客户
                        CustomerEditDTO customer = unity.Resolve<BaseDataServiceEx>().GetEditModel<customer, CustomerEditDTO>(x => x.CUSTOMER_ID == shippingOrderEditDto.CUSTOMER_ID);
                        if (customer == null)
                            return;
                        //判断是否满足预约条件
                        ConditionProcessor<CustomerEditDTO> conditionProcessor_customer = new ConditionProcessor<CustomerEditDTO>(unity);
                        conditionProcessor_customer.Init(conditions);
                        conditionProcessor_customer.SetData(new List<CustomerEditDTO>() { customer });
                        if (!conditionProcessor_customer.IsSatisfyCondition())
                            return;
                    }
                }
                //设置出库单含有预约属性
                var crudTrader = unity.Resolve<CrudRepository<shipping_trade_partner>>();
                // The flag is kept on the shipping_trade_partner row that matches the order id.
                // The edit DTO itself is not saved here.
                var shippingTrader = crudTrader.Get(x => x.SHIPPING_ORDER_ID == shippingOrderEditDto.SHIPPING_ORDER_ID, false);
                shippingTrader.IS_APPOINTMENT = "Y";
                shippingTrader.UPDATED_DATE = DateTime.Now;
                shippingTrader.UPDATED_BY = user.UserID;
                crudTrader.Update(shippingTrader);
                // With isCommit false, the update stays pending in the caller's unit of work, so
                // the caller can commit it with its own changes.
                if (isCommit)
                    _unitofWork.Commit(true);
                // The DTO is updated only after the row update, so the caller sees the same value
                // that was written.
                shippingOrderEditDto.IS_APPOINTMENT = "Y";
            }
        }



        /// <summary>
        /// Each key is reloaded and must be in Cancelled status. The order and its related rows go
        /// back to New and an operation log is written. The method returns the first collected
        /// error message, or "" once everything is committed.
        /// </summary>
        public string CancerOrderCancellation(List<object[]> listKey, int cancelled)
        {
            // Collects one entry per failed key. Only the first message is returned.
            List<ShippingResult> listshiImport = new List<ShippingResult>();
            var crudShippingOrderRepo = Unity.Resolve<CrudRepository<shipping_order>>();
            var shipOrderDetailCrud = Unity.Resolve<CrudRepository<shipping_order_detail>>();
            var shipStockupDetailCrud = Unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            var shipPickDetailCrud = Unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var shipProcessListCrud = Unity.Resolve<CrudRepository<shipping_process_list>>();
            var shippingTransCrudRepo = Unity.Resolve<CrudRepository<shipping_transport>>();
            var tradeparCrudRrepo = Unity.Resolve<CrudRepository<shipping_trade_partner>>();
            var udfCrudRrepo = Unity.Resolve<CrudRepository<shipping_udf>>();
            var _unitofWork = Unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            foreach (var value in listKey)
            {
                ShippingResult result = new ShippingResult();
                try
                {
                    // Each key is an object array passed as the primary-key values of
                    // shipping_order.
                    var shippingOrdermodel = crudShippingOrderRepo.GetByID(value);
                    if (shippingOrdermodel == null)
                    {
                        // A missing order is reported without an order id, because there is no
                        // model to read one from.
                        listshiImport.Add(new ShippingResult() { ERROR_MSG = C.R("OutboundInfoService_000027") });
                        continue;
                    }
                    // Only orders currently in Cancelled status can be restored. Any other status
                    // adds an error naming the order.
                    if (!shippingOrdermodel.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled))
                    {
                        result.ERROR_MSG = string.Format(C.R("OutboundInfoService_000028"), shippingOrdermodel.SHIPPING_ORDER_ID);
                        listshiImport.Add(result);
                        continue;
                    }
                    shippingOrdermodel.ORDER_STATUS_SC = CommonStatus.New;
                    // The reason and canceller are cleared only when a reason was recorded.
                    if (!string.IsNullOrEmpty(shippingOrdermodel.ORDER_CANCELLATION_REASON))
                    {
                        shippingOrdermodel.ORDER_CANCELLATION_REASON = "";
                        shippingOrdermodel.ORDER_CANCELLED_BY = "";
                    }
                    shippingOrdermodel.IS_CANCEL = "N";
                    AutoFillModelData(shippingOrdermodel);
                    crudShippingOrderRepo.Update(shippingOrdermodel);

                    //处理后还原订单相关表数据
                    var shippingOrderDetail = shipOrderDetailCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();
                    foreach (var item in shippingOrderDetail)
                    {
                        item.ORDER_STATUS_SC = CommonStatus.New;
                        shipOrderDetailCrud.Update(item);
                    }
                    var shipPicks = shipPickDetailCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();
                    foreach (var item in shipPicks)
                    {
                        item.ORDER_STATUS_SC = CommonStatus.New;
                    }
                    var stockups = shipStockupDetailCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrdermodel.SHIPPING_ORDER_ID).ToList();
                    foreach (var item in stockups)
                    {
                        item.STOCKUP_STATUS_SC = CommonStatus.New;
                    }

                    List<shipping_process_list> shippingProcessList;
                    //取消处理过程中的过程单状态
                    var shippingOrderID = value[0].ToString();
                    // Only process steps already past New are loaded. Their status returns to New
                    // and their execution start and end dates are cleared.
                    shippingProcessList = shipProcessListCrud.GetByQuery(d => d.ORDER_ID == shippingOrderID && d.EXECUTE_OPSTEP_SC != OrderOptionStep.New, true);
                    if (shippingProcessList != null && shippingProcessList.Any())
                    {
                        foreach (var item in shippingProcessList)
                        {
                            item.PROCESS_STATUS = ProcessStatus.New;
                            item.EXECUTE_B_DATE = null;
                            item.EXECUTE_E_DATE = null;
                            AutoFillModelData(shippingOrdermodel);
                        }

                    }
                    //订单操作日志
                    ShippingOrderOperationNew(shippingOrderID, "Outbound_000112", "{1},{2}", "Outbound_000112,Outbound_ShippingOrder_000036", "SHIPPING_ORDER");
                }
                catch (Exception ex)
                {
                    // Any exception is reported under the key's first element, followed by the
                    // exception message.
                    result.ERROR_MSG = value[0]?.ToString() + string.Format(C.R("OutboundInfoService_000029")) + ex.Message;
                    listshiImport.Add(result);
                }
            }
            //回写错误信息DTO
            if (listshiImport.Count > 0)
            {
                // When there is any error, the method returns before the commit below. Changes
                // already staged for earlier, successful keys in the batch are therefore not
                // committed by this method either.
                return listshiImport.FirstOrDefault().ERROR_MSG;
            }
            if (listshiImport.Count == 0)
            {
                _unitofWork.Commit(true);
            }
            return "";
        }

        /// <summary>
        /// 订单组托
        /// </summary>
        public List<SyncResult> OrderGroupSupport(List<string> orderIds, bool isResetGroupSupport = false)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            List<ShippingResult> result = new List<ShippingResult>();
            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            CrudRepositoryBase CrudRepo = unity.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            IShippingGroupSupportService shippingGroupSupportService = unity.Resolve<IShippingGroupSupportService>();
            var wid = CommonMethod.GetWhGid(unity);

            // Orders, UDF rows, transports and pick details for the whole batch are loaded once.
            // Each order then picks its own rows from these lists in memory.
            List<shipping_order> shippingOrders = CrudRepo.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true);
            List<shipping_udf> shippingUdfs = CrudRepo.GetByQuery<shipping_udf>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true);
            List<shipping_transport> shippingTransports = CrudRepo.GetByQuery<shipping_transport>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true);
            // Pick details are read without tracking, so editing them here would not be saved by
            // the unit of work.
            var shippingPickDetails = _unitofWork.DataContext.shipping_pick_detail.AsNoTracking().Where(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
            {
                // Owners, their SKUs and the SKUs' pack ids are loaded into caches up front. These
                // are handed to the grouping service so per-order work can use them.
                var ownerIds = shippingOrders.Select(n => n.OWNER_ID).Distinct().ToArray();
                var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
                cacheOwnerInfo.AddOwners(ownerIds, false);
                List<string> packs = new List<string>();
                foreach (var item in shippingPickDetails.GroupBy(n => n.OWNER_ID))
                {
                    cacheOwnerInfo.AddSkus(item.Key, item.Select(n => n.SKU_ID).Distinct().ToArray());
                    packs.AddRange(cacheOwnerInfo.GetSkus(item.Key).Select(s => s.PACK_ID).Distinct().ToList());
                }
                var skuPackRegister = unity.Resolve<ISkuPackService>();
                skuPackRegister.Register2(packs);
                shippingGroupSupportService.SetOwnerInfo(cacheOwnerInfo);
                shippingGroupSupportService.SetPackService(skuPackRegister);
            }
            // Holds the current order's error message. It is cleared each iteration so the finally
            // block logs only that order's failure.
            var samll = string.Empty;
            foreach (var shippingOrder in shippingOrders)
            {
                samll = string.Empty;

                #region 验证处理
                //订单编号
                string orderId = shippingOrder.SHIPPING_ORDER_ID;

                // First throws when an order has no UDF row. That happens outside the try, so it
                // ends the whole loop instead of failing one order.
                shipping_udf udf = shippingUdfs.First(n => n.SHIPPING_ORDER_ID == orderId);
                var sPickDetails = shippingPickDetails.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList();

                // The grouping service keeps per-order state. Order, UDF, pick details and
                // transport mode must all be set before a merge is called.
                shippingGroupSupportService.SetParam(orderId, shippingOrder);
                shippingGroupSupportService.SetParam(udf, sPickDetails);
                var transPorts = shippingTransports.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId);
                shippingGroupSupportService.SetTransportMode(transPorts);
                // Each order gets its own transaction, so a failure rolls back only that order and
                // leaves earlier committed orders in place.
                var transaction = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    // A reset needs SO_UDF25 to be non-empty, which means any earlier attempt,
                    // whether "Y" or "N". The existing merge is cancelled and then run again. A
                    // normal run refuses only "Y", so an order that failed before ("N") or was
                    // never tried can be retried.
                    if (isResetGroupSupport)
                    {
                        if (string.IsNullOrEmpty(udf.SO_UDF25))
                        {
                            throw new BusinessException(C.R("订单" + orderId + ",还未组托"));
                        }
                        shippingGroupSupportService.CancelMerge();
                    }
                    else
                    {
                        if ("Y" == udf.SO_UDF25)
                        {
                            throw new BusinessException(C.R("订单" + orderId + ",组托完成"));
                        }
                    }
                    shippingGroupSupportService.ExceuteMerge();
                    // On success the stored error remark is cleared and the order is marked
                    // grouped. The unit of work is saved before the transaction commits.
                    udf.SO_REMARK = string.Empty;
                    udf.SO_UDF25 = "Y";

                    _unitofWork.Commit(true);

                    transaction.Commit();

                    syncResults.Add(new SyncResult()
                    {
                        DATA_ID = orderId,
                        IS_OK = "Y",
                    });

                }
                catch (Exception ex)
                {
                    // Pending changes are discarded and the transaction is rolled back. Then the
                    // failure remark and "N" flag are set on the UDF and committed again.
                    _unitofWork.Reset();
                    transaction.Rollback();
                    syncResults.Add(new SyncResult()
                    {
                        DATA_ID = orderId,
                        ERROR_MSG = ex.Message,
                        IS_OK = "N",
                    });
                    // The remark keeps at most 300 characters. For example, a 450-character
                    // message is stored as its first 300.
                    udf.SO_REMARK = ex.Message.Length > 300 ? ex.Message.Substring(0, 300) : ex.Message;
                    udf.SO_UDF25 = "N";
                    _unitofWork.Commit(true);
                    samll = ex.Message;
                }
                finally
                {
                    // Only a failed order reaches this block. The unit of work is reset, and an
                    // error log entry is written under the warehouse id, labelled as a re-group or
                    // a group run according to the mode.
                    if (!string.IsNullOrEmpty(samll))
                    {
                        _unitofWork.Reset();
                        CommonMethod.OrderOperationErrorLog(new operation_error_log()
                        {
                            OPEARTION_MODULE = C.R("出库订单"),
                            OPEARTION_FUNCTION = isResetGroupSupport ? C.R("重新组托") : C.R("订单组托"),
                            OPEARTION_INTERFACE_NAME = nameof(OrderGroupSupport),
                            OPERATION_DEVICE_TYPE = EnumOperationDeviceType.APP.ToString(),
                            OPERATION_ERROR_CONTENT = samll,
                            OPERATION_NAME = C.R("出库订单"),
                            ORDER_ID = orderId,
                            OPERATION_TYPE = "SHIPPING_ORDER"

                        }, unity, _unitofWork, wid, true);
                    }
                    // The transaction is disposed whether the order succeeded or failed.
                    transaction.Dispose();
                }
                #endregion
            }
            // There is one result per loaded order. Ids in orderIds that match no order produce no
            // entry.
            return syncResults;
        }
    }
}
