/*
 * Part of LFService. One path attaches a set of pick details to an outbound container: it finds
 * the order and the newest container for the target pallet, reuses or creates that container, then
 * adds the details, part-picks and commits. The other path copies shipped serial-number history
 * from each outbound order into inventory serial rows in the order's destination warehouse. It
 * takes a per-order lock, chunks the rows, and commits in the destination's own transaction. Only
 * after that does it flag the order as synced in the current warehouse.
 */
using AutoMapper;
using Quantum.FrameWorkCore.BaseClass.BaseDTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.CommonEngine;
using SCM.WMS7.Service.Common.EnumCollection;
using SCM.WMS7.Service.Common.FTPBLL;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.Common.MiddleWare;
using SCM.WMS7.Service.Common.Printer;
using SCM.WMS7.Service.Common.Processor.JobPublisher;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Shardings;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Processor;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WMS;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.Contract.Common;
using SCM.Cloud.Utils;
using SCM.WMS7.Service.CommonEngine;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// LF接口处理类
    /// </summary>
    public partial class LFService : BaseService, ILFService, IAppService
    {
        #region 生成出库容器，以前的方法，备用
        /// <summary>
        /// 自动生成出库的箱子
        /// </summary>
        /// <param name="pickDetails"></param>
        /// <param name="toLpnId"></param>
        private void AutoGenerateShippingContainer(List<shipping_pick_detail> pickDetails,string toLpnId)
        {
            // The order is taken from the first pick detail only, so every detail is treated as
            // belonging to that order; an empty list makes First throw before any check runs.
            var shippingOrderId = pickDetails.First().SHIPPING_ORDER_ID;
            var shippingOrder = _repo.Get<v_shipping_list>(n => n.SHIPPING_ORDER_ID== shippingOrderId);
            CheckShippingOrderExists(shippingOrder, shippingOrderId);
            // When several containers share this customer and pallet number, only the most
            // recently created one is considered.
            var shippingContainer = _repo
                .GetQueryableByQuery<shipping_container>(p => p.CUSTOMER_ID == shippingOrder.CUSTOMER_ID && p.LPN_NO == toLpnId)
                .OrderByDescending(d => d.CREATED_DATE)
                .FirstOrDefault();
            // Fails early if that container is already picked or under review, so a pallet still
            // awaiting shipment cannot receive new details.
            CheckShippingContainer(shippingContainer);
            var containerService = new ShippingContainerService(_unity as IWmsWorkContext);
            shipping_container shippingContainerModel = null;
            // A container is reused only when its status is New or PartPick; a missing container
            // or any other status leads to a new one, and a null status counts as 0, which also
            // forces a new container.
            if (shippingContainer == null || ! new List<int>() { ShippingContainerStatus.New, ShippingContainerStatus.PartPick }.Contains( shippingContainer.STATUS??0))
            {
                shippingContainerModel = new shipping_container();

                shippingContainerModel.CUSTOMER_ID = shippingOrder.CUSTOMER_ID;
                shippingContainerModel.CUSTOMER_NAME = shippingOrder.CUSTOMER_NAME;
                shippingContainerModel.CONTAINER_CREATION_MODE = "10";
                shippingContainerModel.IS_EDI_SYNC = "N";
                shippingContainerModel.STATUS = ShippingContainerStatus.New;
                shippingContainerModel.LOC_CONVERGE_STATUS = 10;
                shippingContainerModel.LPN_NO = toLpnId;
                var sc = WmsAutoMapper.Mapper.Map<shipping_container, ShippingContainerEditDTO>(shippingContainerModel);
                // Create returns the new key, which is written back so the model carries its ID.
                shippingContainerModel.SHIPPING_CONTAINER_ID = containerService.Create(sc);
            }
            else
            {
                shippingContainerModel = shippingContainer;
                containerService.SetShippingContainer(shippingContainerModel);
            }
            // Runs after both branches, re-pointing the service at its own Order property before
            // details are added.
            containerService.SetShippingContainer(containerService.Order);

            // Details are added before PartPick so the status change sees them.
            containerService.AddDetails(pickDetails);
            containerService.PartPick();

            // A single commit covers the container creation, the added details and the part-pick
            // step.
            _unitofWork.Commit();

        }
        /// <summary>
        /// A null container passes, as do all statuses other than Pick and Review.
        /// </summary>
        private void CheckShippingContainer(shipping_container shippingContainer)
        {

            if (shippingContainer != null)
            {
                if (new List<int>() { ShippingContainerStatus.Pick, ShippingContainerStatus.Review, }.Contains(shippingContainer.STATUS??0))
                {
                    throw new BusinessException(("客户[" + shippingContainer.CUSTOMER_ID + "]目标托盘[" + shippingContainer.LPN_NO + "]容器[" + shippingContainer.SHIPPING_CONTAINER_ID + "]已拣货未发货,请检查!").R());
                }
            }
        }
        #endregion

        /// <summary>
        /// Throws a business error with the order ID when the order view returned nothing.
        /// </summary>
        private void CheckShippingOrderExists(v_shipping_list shippingOrder, string shippingOrderId)
        {
            if (shippingOrder == null)
            {
                // issue_message  ("WebApiService_000390","[SO号：{0}]没有对应的出库单，请检查!")
                throw new BusinessException(string.Format(("WebApiService_000390").R(), shippingOrderId));
            }
        }


        /// <summary>
        /// Null and empty lists are both rejected; the message lists the requested pick IDs joined
        /// by ", ".
        /// </summary>
        private void CheckPickDetailsExists(List<shipping_pick_detail> pickDetails, List<string> pickIds)
        {
            if (pickDetails == null || !pickDetails.Any())
            {
                // issue_message  ("WebApiService_000389","[生成容器：没有查到拣货明细，拣货明细ID{0}是否已被拣货!]")
                throw new BusinessException(string.Format(("WebApiService_000389").R(), string.Join(", ", pickIds)));
            }
        }

        /// <summary>
        /// Returns the IDs of orders whose serials were written to the destination, plus orders
        /// that had no serials. Orders not found are skipped without flagging. Orders whose
        /// destination warehouse cannot be resolved are flagged but not returned.
        /// </summary>
        public List<string> SaveInvSerialList(List<string>  shippingOrderIds,string logID, BaseInfoService service, SearchParameters queryparameters, WHConfigQueryDTO currentWh = null)
        {
            var SuccessOrder = new List<string>();  
            // Serialized once so each order can deserialize a fresh copy; reusing one object would
            // pile up a SHIPPING_ORDER_ID condition per order and match nothing after the first.
            var strqueryparameters = queryparameters.JsonSerializer(); 
            foreach (var shippingOrderId in shippingOrderIds)
            {
                // The lock is keyed by the operation name and the order ID, so two runs cannot
                // sync the same order at once; the using block releases it on continue and on
                // exceptions.
                using (var _synclock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("出库序列号同步", shippingOrderId))
                {
                    _synclock.SetWhId(CommonMethod.GetWhGid(_unity));
                    _synclock.Lock();
                    LogEx.SetTransactionId(logID);
                    var loginUser = UserContext.GetLoginUser();
                   
                    // This repository and unit of work belong to the current warehouse and are
                    // used only to read the order and set its sync flag.
                    var _repo1 = _unity.Resolve<CrudRepositoryBase>();
                    var _unitofWork1 = _unity.Resolve<UnitOfWork<scmwmsContext>>();


                    var so = _repo1.GetByID<shipping_order>(shippingOrderId);
                    if (so == null)
                    {
                        LogEx.LogError("当前登录仓库" + currentWh.WH_ID + "-" + currentWh.WH_NAME + "，" +  "找不到出库单：【" + shippingOrderId + "】信息");
                        continue;
                    }
                    LogEx.LogInfo("当前登录仓" + currentWh.WH_ID + "-" + currentWh.WH_NAME + ":" + "出库单号：【" + shippingOrderId + "】" + "开始执行同步");
                    var newqueryparameters =
                                JsonConvert.DeserializeObject<SearchParameters>(strqueryparameters);
                    // The huge page size makes the single paged query return every history row for
                    // the order.
                    newqueryparameters.PageInfo.PageSize = 9999999;
                    newqueryparameters.QueryModel.Items.Add(new ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.Equal, Value = shippingOrderId });

                    var _shippingSerialHistorys = _repo1.GetByPage<shipping_serial_detail_history>(newqueryparameters).ToList();
                    var dto = WmsAutoMapper.Mapper.Map<List<shipping_serial_detail_history>, List<ShippingSerialDetailHistoryQueryDTO>>(_shippingSerialHistorys, new List<ShippingSerialDetailHistoryQueryDTO>());
                    // An order with no serial history is counted as a success and flagged, so it
                    // will not be picked up again.
                    if (!dto.Any())
                    {
                        LogEx.LogError("当前登录仓" + currentWh.WH_ID + "-" + currentWh.WH_NAME + ":" + ("出库单号：【") + shippingOrderId + "】" + "没有序列号，当前出库单执行结束，开始下一单");
                        SuccessOrder.Add(shippingOrderId);
                        so.IS_EDI_SYNC = "Y";
                        _unitofWork1.Commit();
                        continue;
                    }

                    LogEx.LogInfo($"当前登录仓{currentWh.WH_ID}-{currentWh.WH_NAME}:" + ("对应出库单号：【") + shippingOrderId + "】" + "所查到的序列号一共"+ dto.Count + "条");
                    // Serials go to the warehouse named in the order's DEST_WH_ID, not the
                    // logged-in one.
                    var whTo = SCM.WMS7.Service.Common.CommonMethod.GetWHConfigByWHGID(so.DEST_WH_ID);
                    if (whTo != null)
                    {
                        var success = false;
                        // Services resolved from this child scope work against the destination
                        // warehouse's data.
                        using (var childScope = whTo.GetCreateChildContainer())
                        {
                            LogEx.LogInfo("当前处理仓库" + whTo.WH_ID + "-" + whTo.WH_NAME);
                            var _repo = childScope.Resolve<CrudRepositoryBase>();
                            var _unitofwork = childScope.Resolve<UnitOfWork<scmwmsContext>>();
                            var _invSerialService = childScope.Resolve<InvSerialService>();
                            // The owner of the first row is used for every serial of the order,
                            // including all SKU groups and all chunks.
                            var owner_id = string.Empty;
                            if (dto.Any())
                            {
                                owner_id = dto.First().OWNER_ID;
                            }


                            var dbcontext = _unitofwork.DataContext;
                            // The unit-of-work commit inside the try runs within this transaction;
                            // nothing is durable until tran1.Commit succeeds.
                            IDbContextTransaction tran1 = _unitofwork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);    //开启数据库事务
                            try
                            {
                                // Rows are written in chunks of 20000. For example, with 45000
                                // rows the first chunk takes 0–19999. In the loop, 25000 left is
                                // more than 20000, so 20000–39999 is taken; then 5000 is left and
                                // the last chunk takes those and stops. With exactly 20000 rows
                                // the else path runs and its final chunk is empty, which
                                // SyncSerials handles as a no-op.
                                var pagesize = 20000;
                                if (dto.Count < pagesize)
                                {
                                    //保存序列号 其中要记录库存变动，如果当前仓库没有对应的货主或SKU  需要冗余处理 
                                    SyncSerials(whTo, owner_id, dto, _repo, _unitofwork, _invSerialService);
                                }
                                else
                                {
                                    var isgo = true;
                                    var ddtoFirstTake = dto.Take(pagesize).ToList();
                                    SyncSerials(whTo, owner_id, ddtoFirstTake, _repo, _unitofwork, _invSerialService);
                                    int emergencyBreakSignalCheck = ddtoFirstTake.Count;
                                    while (isgo)
                                    {
                                        // The offset grows by the actual chunk size, so each row
                                        // is synced exactly once.
                                        if (dto.Count - emergencyBreakSignalCheck > pagesize)
                                        {
                                            var ddtoTake = dto.Skip(emergencyBreakSignalCheck).Take(pagesize).ToList();
                                            SyncSerials(whTo, owner_id, ddtoTake, _repo, _unitofwork, _invSerialService);
                                            emergencyBreakSignalCheck = emergencyBreakSignalCheck + (ddtoTake.Count());
                                            isgo = true;
                                        }
                                        else
                                        {
                                            var ddtoTake = dto.Skip(emergencyBreakSignalCheck).Take(dto.Count - emergencyBreakSignalCheck).ToList();
                                            SyncSerials(whTo, owner_id, ddtoTake, _repo, _unitofwork, _invSerialService);
                                            isgo = false;
                                            break;
                                        }
                                    }
                                }

                                LogEx.LogInfo("当前登录仓库" + currentWh.WH_ID + "-" + currentWh.WH_NAME + "的" + string.Format(("InvInfoService_000688").R(), dto.First().SHIPPING_ORDER_ID));

                                // Saves tracked changes such as the removals in SyncSerials before
                                // the explicit transaction is committed.
                                _unitofwork.Commit();

                                tran1.Commit(); //提交事务
                                success = true;
                                LogEx.LogInfo("当前登录仓库" + currentWh.WH_ID + "-" + currentWh.WH_NAME + "，" + "出库订单：【" + shippingOrderId + "】" + "同步标识更新成功,当前出库单执行结束，开始下一单");
                                SuccessOrder.Add(so.SHIPPING_ORDER_ID);
                            }
                            catch (Exception ex)
                            {
                                // A failed rollback is only logged at debug level so the original
                                // exception is the one that surfaces.
                                try
                                {
                                    tran1.Rollback();  //如果执行失败，回滚事务
                                }
                                catch (Exception ext)
                                {
                                    LogEx.LogDebug(ext.Message);
                                }
                                LogEx.LogError(string.Format(("InvInfoService_000689").R(), dto.First().SHIPPING_ORDER_ID, (ex.Message + "堆栈信息：" + ex.InnerException?.ToString()).JsonSerializer()) +
                                    "当处理仓库" + whTo.WH_ID + "-" + whTo.WH_NAME + ";" + "当前登录仓：" + currentWh.WH_ID + "-" + currentWh.WH_GID);

                                // Rethrowing stops the whole batch. Earlier orders stay flagged
                                // because each was committed on its own, and this order stays
                                // unflagged so it can be retried.
                                throw;
                            }
                            finally
                            {
                                tran1.Dispose(); //释放资源
                            }
                        }
                        // The flag is committed through the current warehouse's unit of work,
                        // separately from the destination transaction; a failure here leaves the
                        // serials written but the order unflagged.
                        if (success)
                        {
                            so.IS_EDI_SYNC = "Y";
                            _unitofWork1.Commit();
                        }
                    }
                    else
                    {
                        // An unresolvable destination still flags the order as synced, so it is
                        // not retried, yet it is left out of the returned list.
                        LogEx.LogError("根据出库单号：【" + shippingOrderId + "】获取目标仓库" + so.DEST_WH_ID + "信息失败，开始执行下一单");
                        so.IS_EDI_SYNC = "Y";
                        _unitofWork1.Commit();
                    }
                }
            }
            // Logs the count and IDs of the orders collected in SuccessOrder.
            LogEx.LogInfo("当前登录仓库" + currentWh.WH_ID + "-" + currentWh.WH_NAME + "，"+"处理成功的单据一共"+ SuccessOrder.Count + "条，分别是"+ SuccessOrder.JsonSerializer());
            return SuccessOrder;
        }
        /// <summary>
        /// Works per SKU. It looks up existing inventory serials for the group's serial numbers
        /// under the given owner and SKU, and marks them for removal. It then maps the history rows
        /// to new inventory serials and batch-inserts them, so each serial ends up with one fresh
        /// row in the destination.
        /// </summary>
        private void SyncSerials(WHConfigQueryDTO whTo, string ownerId, List<ShippingSerialDetailHistoryQueryDTO> sdhSerail, CrudRepositoryBase crud, UnitOfWork<scmwmsContext> _unitofwork, InvSerialService _invSerialService)
        {
            var sdhSerailGroup = sdhSerail.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            foreach (var sdhSerails in sdhSerailGroup)
            {
                List<string> ddtoserialnoItems = sdhSerails.Value.Select(se => se.SERIAL_NO).ToList();
                // InvSerials is read right after this call for the same serial numbers, owner and
                // SKU, so the two must stay in this order.
                _invSerialService.SetSerialsProcessData(ddtoserialnoItems, ownerId, sdhSerails.Key);
                List<inv_serial> invListItems = _invSerialService.InvSerials; //仓库库存序列号
                // Existing rows are removed only when the lookup returned any.
                if (!StringHelper.IsEmpty(invListItems))
                {
                    _unitofwork.DataContext.inv_serial.RemoveRange(invListItems);
                }
                //生成一条目标的序列号
                var invSerialItems = new List<inv_serial>();
                // Maps into the prepared list, giving one new inventory serial per history row in
                // the group.
                WmsAutoMapper.Mapper.Map(sdhSerails.Value, invSerialItems);
                invSerialItems.ForEach(n =>
                {
                    // Every new row gets status 10, and its QR code is set equal to its serial
                    // number before AutoFillModelData runs on it.
                    n.SERIAL_STATUS = 10;
                    n.SERIAL_QR_CODE = n.SERIAL_NO;
                    AutoFillModelData(n);
                });
                crud.BatchInsert(invSerialItems.ToArray());
                LogEx.LogInfo("当前处理仓" + whTo.WH_ID + "-" + whTo.WH_NAME + "：" + "所创建的序列号" + ddtoserialnoItems.JsonSerializer());
            }
        }

    }
}
