/*
 * Holds warehouse-specific hooks for inbound putaway, outbound pick flagging and return work order
 * checks. Inputs are usually comma-separated ids. Rows are read through _repo, changed as tracked
 * entities and saved with _unitofWork.Commit. The automatic putaway path also takes a "Putaway"
 * lock and opens an explicit ReadCommitted transaction, so its writes commit or roll back
 * together. The two WCS flag routines share UpdateVehicleNumber and UpdateWcsFlag, and each
 * commits once after both have run.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.TransAction;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExtensionMethod;
using Quantum.FrameWorkCore.FilterQuery;
using Quantum.FrameWorkCore.Http;
using Quantum.FrameWorkCore.Json;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WorkUnityServe.Resolve;
using Quantum.Framework;
using SCM.Contract.ConvertValue.Common;
using SCM.Contract.RoleManage.DTO.ApiServiceManager;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.WMS7.DTO.XW;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.AutoMap;
using SCM.WMS7.DTO.CustomsDeclaration.PELRIREL;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Init;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Allocate;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Set;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using static SCM.WMS7.DTO.NextNumGenDTO;
using static SCM.WMS7.Service.Common.AutoFillValueModel;
using static SCM.WMS7.Service.Common.CommonMethod;
using static SCM.WMS7.Service.Common.IListExtensions;
using static SCM.WMS7.Service.Common.ToolsMethod;
using static SCM.WMS7.Service.Common.WorkContextExtention;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 天津的Service
    /// </summary>
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {

        /// <summary>
        /// 入库批量合格转暂存库位检查
        /// </summary>
        /// <param name="locIds"></param>
        public void BatchReceivingToLocCheck(string locIds)
        {
            // Null or empty input returns before any query, so nothing is checked.
            if (string.IsNullOrEmpty(locIds))
            {
                return;
            }

            // RemoveEmptyEntries drops blanks, so "A1,,B2" becomes ["A1","B2"]. Ids with no
            // matching location are ignored rather than rejected.
            List<string> locIdList = locIds.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            List<WMS7.Model.Models.location> locations = _repo.GetByQuery<WMS7.Model.Models.location>(p => locIdList.Contains(p.LOC));

            if (locations == null || !locations.Any())
            {
                return;
            }

            // One location in zone "HK" rejects the whole batch. Locations in any other zone pass.
            if (locations.Any(p => p.ZONE_ID == "HK"))
            {
                throw new BusinessException(C.R("立库不允许执行此操作,请检查!"));
            }
        }

        /// <summary>
        /// 天津规则：取消收货批量合格和批量上架，预留二次开发
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineIds"></param>
        public void AutoGenetePutawayTaskAndConfirm(string receiptId, string lineIds)
        {

            // Every entry must convert to a decimal: "3,5" gives [3,5], but an empty entry such as
            // in "3,,5" makes Convert.ToDecimal throw before any query runs.
            decimal[] lineIdList = lineIds.Split(',').Select(Convert.ToDecimal).ToArray();

            List<WMS7.Model.Models.putaway_detail> putaway_details = _repo.GetByQuery<WMS7.Model.Models.putaway_detail>(p => p.RECEIPT_ID == receiptId && lineIdList.Contains(p.LINE_ID));
            if (putaway_details == null || !putaway_details.Any())
            {
                return;
            }

            //获取暂存区域库位
            List<string> locIds = putaway_details.Select(p => p.LOC).Distinct().ToList();

            // Only locations in zone "LK" qualify. If none of the details' locations are in that
            // zone, the method returns without writing anything.
            List<WMS7.Model.Models.location> locations = _repo.GetByQuery<WMS7.Model.Models.location>(p => locIds.Contains(p.LOC) && p.ZONE_ID == "LK");

            if (locations == null || !locations.Any())
            {
                return;
            }

            // All details share receiptId, so the grouping yields one OrderDetailAction holding
            // every matched line id. It is the key for the lock.
            List<OrderDetailAction> orderDetailActions = putaway_details.GroupBy(p => p.RECEIPT_ID).Select(x => new OrderDetailAction { OrderId = x.Key, LineIds = x.Select(n => n.LINE_ID).ToList() }).ToList();
            using (var singleLock = QuantumLockManagerProxy.GetQuantumLockManager("Putaway", orderDetailActions))
            {
                singleLock.SetWhId(CommonMethod.GetWhGid(_unity));
                // The warehouse id is set on the lock before Lock is called. Everything below runs
                // inside this using block.
                singleLock.Lock();

                List<string> filterLocIds = locations.Select(p => p.LOC).Distinct().ToList();
                // Details are read again after locking and limited to the "LK" locations.
                // Quantities then reflect changes made before the lock was taken. Grouping by
                // receipt gives at most one entry, because the query fixes RECEIPT_ID.
                var grpDetails = _repo.GetByQuery<WMS7.Model.Models.putaway_detail>(p => p.RECEIPT_ID == receiptId && lineIdList.Contains(p.LINE_ID) && filterLocIds.Contains(p.LOC)).GroupBy(p => p.RECEIPT_ID).ToDictionary(k => k.Key, v => v.ToList());
                var putawayProcessor = _unity.Resolve<PutawayProcessor>();



                //开启事务
                using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        foreach (var item in grpDetails)
                        {
                            // The processor is loaded for this receipt before any ManualPutaway
                            // call on it.
                            putawayProcessor.SetProcessData(item.Key);

                            List<putaway_task_detail> putawayTaskDetails = new List<putaway_task_detail>();
                            foreach (var d in item.Value)
                            {
                                //上架
                                putawayProcessor.ManualPutaway(d.LINE_ID, d.LOC, d.RECEIVED_QTY, null, "");
                                putawayTaskDetails.Add(putawayProcessor.InsertPutawayTaskDetail);
                            }

                            // The processor is loaded again for the same receipt after the
                            // putaways and before PutawayConfirm.
                            putawayProcessor.SetProcessData(item.Key);
                            //上架确认
                            putawayProcessor.PutawayConfirm(putawayTaskDetails);

                        }

                        // The unit of work saves its changes inside the open transaction first.
                        // The database transaction commits only after that, so a failure in either
                        // step goes to the rollback below.
                        _unitofWork.Commit();
                        transaction.Commit();
                    }
                    catch (Exception ex) //影响Ts处理流程，进行Catch
                    {
                        LogEx.LogInfo($@"AutoGenetePutawayTaskAndConfirm上架确认失败,原因:{Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex,false)}");
                        try
                        {
                            // The unit of work is reset and the transaction rolled back. A failure
                            // here is only logged at debug level, so the bare throw still rethrows
                            // the original exception with its stack trace.
                            _unitofWork.Reset();
                            transaction.Rollback();
                        }
                        catch (Exception rollBackEx)
                        {
                            LogEx.LogDebug(rollBackEx.Message);
                        }
                        throw;
                    }
                }

            }
        }


        /// <summary>
        /// 生成贸易出库订单波次单时，自动更新波次单中订单的下架状态
        /// </summary>
        /// <param name="orderIds"></param>
        public void OrderUpdateWcsFlag(List<string> orderIds)
        {
            var picks = _repo.GetByQuery<WMS7.Model.Models.shipping_pick_detail>(s => orderIds.Contains(s.SHIPPING_ORDER_ID));

            // Vehicle numbers are tagged for every order in the list before filtering. An order
            // whose picks are all filtered out below is still tagged.
            UpdateVehicleNumber(picks);

            // Only released picks are kept, and only those not yet flagged (PICK_UDF2 not "Y")
            // that carry a real LPN, meaning neither empty nor "N/A".
            picks = picks.Where(s => s.ORDER_STATUS_SC == OrderStatus.RELEASED
                && s.PICK_UDF2 != "Y" && !string.IsNullOrEmpty(s.LPN_ID) && s.LPN_ID != "N/A").ToList();

            UpdateWcsFlag(picks);

            // One commit saves both the transport and the pick changes.
            _unitofWork.Commit();
        }

        /// <summary>
        /// Marks each pick with PICK_UDF2 "Y", the value OrderUpdateWcsFlag filters out on later
        /// calls. Each entity goes through AutoFillModelData. Nothing is saved here; callers
        /// commit.
        /// </summary>
        private void UpdateWcsFlag(List<WMS7.Model.Models.shipping_pick_detail> picks)
        {
            foreach (var pick in picks)
            {
                pick.PICK_UDF2 = "Y";
                AutoFillModelData(pick);
            }
        }

        private void UpdateVehicleNumber(List<WMS7.Model.Models.shipping_pick_detail> picks)
        {
            // A null or empty list changes nothing.
            if (picks != null && picks.Count > 0)
            {
                var orderIds = picks.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                var shippingTransports = _repo.GetByQuery<WMS7.Model.Models.shipping_transport>(p => orderIds.Contains(p.SHIPPING_ORDER_ID));

                // The tag is the login user name followed by the two-digit year, month, day, hour
                // and minute in parentheses.
                string prefix = LoginUser.UserName + "(" + DateTime.Now.ToString("yyMMddHHmm") + ")";
                foreach (var item in shippingTransports)
                {
                    if (string.IsNullOrWhiteSpace(item.VEHICLE_NUMBER))
                    {
                        item.VEHICLE_NUMBER = prefix;
                    }
                    else
                    {
                        // Existing numbers are appended to, not replaced. "AB123" becomes
                        // "AB123,<tag>", and each call adds another tag.
                        item.VEHICLE_NUMBER = item.VEHICLE_NUMBER + "," + prefix;
                    }
                    AutoFillModelData(item);
                }
            }
        }

        /// <summary>
        /// 生成贸易出库订单波次单时，自动更新波次单中订单的下架状态
        /// </summary>
        /// <param name="queryModel"></param>
        public void OrderDetailUpdateWcsFlag(QueryModel queryModel)
        {
            // The QueryModel is applied as a dynamic filter to the pick details.
            List<WMS7.Model.Models.shipping_pick_detail> pickDetails = _repo.GetQueryableByQuery<WMS7.Model.Models.shipping_pick_detail>().Where(queryModel).ToList();

            UpdateVehicleNumber(pickDetails);

            // Unlike OrderUpdateWcsFlag, no status or PICK_UDF2 filter is applied here. Only picks
            // without a real LPN are dropped.
            pickDetails = pickDetails.Where(p => !string.IsNullOrEmpty(p.LPN_ID) && p.LPN_ID != "N/A").ToList();
            var orderIds = pickDetails.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            var lpnIds = pickDetails.Select(p => p.LPN_ID).Distinct().ToList();
            // Picks are read again by order and LPN, so every pick on a selected LPN is flagged,
            // including picks the QueryModel did not match. This query can also return cross
            // pairs, for example order O1 with an LPN selected only for O2.
            var picks = _repo.GetByQuery<WMS7.Model.Models.shipping_pick_detail>(p => orderIds.Contains(p.SHIPPING_ORDER_ID) && lpnIds.Contains(p.LPN_ID));

            foreach (var pickGrp in pickDetails.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.Select(p => p.LPN_ID).Distinct().ToList()))
            {
                // Keeps only the LPNs selected for this order, which removes the cross pairs
                // fetched above.
                var pickList = picks.Where(p => p.SHIPPING_ORDER_ID == pickGrp.Key && pickGrp.Value.Contains(p.LPN_ID)).ToList();

                if (pickList != null && pickList.Any())
                {
                    UpdateWcsFlag(pickList);
                }
            }
            _unitofWork.Commit();
        }

        /// <summary>
        /// 根据出库通知单自动生成退仓作业单
        /// </summary>
        /// <param name="id">逗号分隔的出库通知单ID</param>
        /// <param name="fromOrderType">退仓来源单据类型</param>
        public void CheckReturnWorkOrder(string id, ReturnFromOrderType fromOrderType)
        {
            // Ids are split without dropping blanks. Ids that match no shipping order simply
            // return no row.
            List<string> orderIds = id.Split(",").ToList();
            List<v_shipping_list> orders = _repo.GetByQuery<v_shipping_list>(p => orderIds.Contains(p.SHIPPING_ORDER_ID));
            orders.CheckListExists(Tips.订单号不存在);

            CheckReturnWorkOrderInfo(orders);
            // The set grows to every order sharing a plan and product pair with the given orders.
            // The checks below apply to all of them, not only to those passed in.
            List<v_shipping_list> returnWorkOrders = GetAllReturnWorkOrders(orders);

            CheckReturnWorkOrderType(returnWorkOrders,fromOrderType);
            CheckHasReturnWorkOrder(returnWorkOrders);

            List<string> allOrderIds = returnWorkOrders.Select(p => p.SHIPPING_ORDER_ID).ToList();
            List<shipping_order_detail> orderDetails = _repo.GetByQuery<shipping_order_detail>(p => allOrderIds.Contains(p.SHIPPING_ORDER_ID));

            // Detail checks run on the lines of every order in the expanded set.
            CheckDetails(orderDetails);

        }

        /// <summary>Each order must carry the finished-product code and production plan, as CheckReturnOrderInfo checks for one order.</summary>
        private void CheckReturnWorkOrderInfo(List<v_shipping_list> orders)
        {
            orders.ForEach(CheckReturnOrderInfo);
        }

        /// <summary>All shipping orders of the same production plan (SO_UDF2) and finished product (SO_UDF6) as the given orders.</summary>
        private List<v_shipping_list> GetAllReturnWorkOrders(List<v_shipping_list> orders)
        {
            var plans = orders.Select(p => p.SO_UDF2).Distinct().ToList();
            var products = orders.Select(p => p.SO_UDF6).Distinct().ToList();
            // The database filter matches plans and products independently. Orders (P1,A) and
            // (P2,B) would also fetch (P1,B), and the in-memory Where keeps only exact pairs.
            return _repo.GetByQuery<v_shipping_list>(p => plans.Contains(p.SO_UDF2) && products.Contains(p.SO_UDF6))
                .Where(p => orders.Any(o => o.SO_UDF2 == p.SO_UDF2 && o.SO_UDF6 == p.SO_UDF6)).ToList();
        }

        /// <summary>Each order's type must belong to the group of fromOrderType, as CheckReturnOrderType checks for one order.</summary>
        private void CheckReturnWorkOrderType(List<v_shipping_list> orders, ReturnFromOrderType fromOrderType)
        {
            orders.ForEach(p => CheckReturnOrderType(p.ORDER_TYPE_SC, fromOrderType));
        }

        /// <summary>No return receipt may exist yet for the orders: return receipts carry their shipping order id in R_UDF32.</summary>
        private void CheckHasReturnWorkOrder(List<v_shipping_list> orders)
        {
            var orderIds = orders.Select(p => p.SHIPPING_ORDER_ID).ToList();
            // Collects every order id already used in R_UDF32. The error then lists all of them,
            // comma-joined, after the message.
            var existing = _repo.GetByQuery<receipt_udf>(p => orderIds.Contains(p.R_UDF32)).Select(p => p.R_UDF32).Distinct().ToList();
            if (existing.Any())
            {
                throw new BusinessException(string.Format("{0}[{1}]", C.R("已生成退料单据,请检查!"), string.Join(",", existing)));
            }
        }
    }
}
