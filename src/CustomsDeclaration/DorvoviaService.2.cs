/*
 * Handles outbound and inventory-transfer operations: splitting one picked pick line of an
 * external order, lending stock by building one-unit transfer lines and allocating them, closing a
 * transfer's unallocated lines, and confirming a borrow before creating a reverse transfer. Each
 * public method takes a named lock scoped to the warehouse before it reads any data. CloseTransfer
 * and BorrowConfirmNew block commits with UnitOfWorkWrap.ProhibitCommit while they work, then call
 * ResetCommit and Commit once at the end. They share the _repo, _unity and invTransferServiceNew
 * members.
 */
using Quantum.Framework;
using Quantum.Framework.Core.NetCore.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System.Linq.Extensions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.WebUI;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Ext;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DorvoviaService : BaseService, IDorvoviaService, IAppService
    {
        /// <summary>
        /// Finds the order by externalOrderId, then its line by externalOrderLineId, and checks the
        /// SKU. It then finds exactly one matching picked pick row and hands the split to
        /// OutboundInfoService.SaveSplitPickDetail. The returned PICK_ID comes from that call's
        /// result.
        /// </summary>
        public string SplitPickDetail(string externalOrderId, decimal externalOrderLineId, string skuId, decimal splitQty, LotAttributeDTO lot)
        {
            try
            {
                OutboundInfoService outboundInfoService = _unity.Resolve<OutboundInfoService>();

                // 2、加锁
                using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy
                    .GetQuantumLockManager(nameof(SplitPickDetail), externalOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
                {
                    // The warehouse id is set before Lock is called. The lock is keyed on the
                    // method name and externalOrderId, so concurrent splits of the same order wait
                    // on each other under the RetyThreeTimes condition.
                    locker.SetWhId(CommonMethod.GetWhGid(_unity));
                    locker.Lock();

                    // 3、获取单据数据
                    var shippingOrder = _repo.GetQueryableByQuery<shipping_order>(s => s.EXTERNAL_ORDER_ID == externalOrderId).FirstOrDefault();
                    // A missing order throws a plain Exception, not a BusinessException.
                    if (shippingOrder == null)
                    {
                        throw new Exception("订单" + externalOrderId + "不存在，无需处理");
                    }
                    var detail = this._repo.GetQueryableByQuery<shipping_order_detail>(s => s.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID && s.EXTERNAL_LINE_ID == externalOrderLineId).FirstOrDefault();
                    // CheckOrderDetail throws when detail is null, so detail.LINE_ID on the next
                    // line is always dereferenced on a non-null object.
                    this.CheckOrderDetail(detail, skuId);
                    var pickId = this.GetPick(shippingOrder.SHIPPING_ORDER_ID, detail.LINE_ID, lot, splitQty);

                    // 4、拆分拣货单
                    return outboundInfoService.SaveSplitPickDetail(_unity, pickId, splitQty).PICK_ID;
                }
            }
            catch (Exception ex)
            {
                // Rethrows unchanged, so callers see the original exception and stack trace.
                throw;
            }
        }

        /// <summary>
        /// Combines the lot-attribute conditions with four fixed filters. These are order id, order
        /// line id, Picked status and picked quantity. The method requires exactly one matching row
        /// in v_shipping_pick_list.
        /// </summary>
        private string GetPick(string orderId, decimal lineId, LotAttributeDTO lot, decimal splitQty)
        {
            var queryData = CommonMethod.BuildConditionItems(lot);
            SearchParameters search = new SearchParameters();
            // Lot-derived conditions replace the default query model only when BuildConditionItems
            // returns a value.
            if (queryData != null) { search.QueryModel = queryData; }

            // v_shipping_pick_list视图主键ORDER_ID与Controller中实体对应ID设定不匹配，需手动增添查询条件
            search.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "SHIPPING_ORDER_ID",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo,
                Value = orderId
            });
            search.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "ORDER_LINE_ID",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo,
                Value = lineId
            });
            search.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "ORDER_STATUS_SC",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo,
                Value = OrderStatus.Picked
            });
            // A pick row qualifies only if it holds at least the split quantity. For example, with
            // splitQty 3, a row with PICKED_QTY 5 matches and a row with 2 does not.
            search.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "PICKED_QTY",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.GreaterThanOrEqualTo,
                Value = splitQty
            });
            // Blocks synchronously on both async calls through .Result.
            var result = _repo.GetByPageAsync<v_shipping_pick_list>(search, "", true).Result.SafeToListAsync().Result;
            if (result == null || !result.Any()) { throw new BusinessException("未找到对应的拣货明细"); }
            // Zero rows throws at the line above, and two or more rows throw here. A split
            // therefore only proceeds on an unambiguous pick line.
            if (result.Count > 1) { throw new BusinessException("找到多条拣货明细，不允许拆分"); }
            return result.First().PICK_ID;
        }

        /// <summary>
        /// The SKU comparison uses string !=, so it is ordinal and case-sensitive. Both a missing
        /// line and a different SKU raise BusinessException.
        /// </summary>
        private void CheckOrderDetail(shipping_order_detail detail, string skuId)
        {
            if (detail == null) {
                throw new BusinessException("未找到出库明细数据");
            }
            if (detail.SKU_ID != skuId) {
                throw new BusinessException("未找到货品为" + skuId + "的出库明细数据");
            }
        }

        /// <summary>
        /// The lock is keyed on transferId and skuId with NoWait. The method then validates stock
        /// and builds one-unit transfer details. It sets the status-check option on
        /// InvTransferAppService before calling OnekeyAllocate.
        /// </summary>
        public void Borrow(string transferId, string skuId, decimal transferQty, bool isIgnoreStatusCheck)
        {
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(nameof(Borrow),
                transferId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, skuId))
            {
                //默认5分钟过期
                locker.SetExpireTime(300000);
                locker.SetWhId(CommonMethod.GetWhGid(_unity));
                locker.Lock();

                #region 1、检查数据
                var invTransfer = _repo.GetByID<inv_transfer>(transferId);
                CheckInvTransferExists(invTransfer);

                // Candidate stock is limited to the transfer's owner, the given SKU, rows with
                // positive AVAILABLE_QTY, and SKU_PROPERTY "ZK08".
                var invs = _repo.GetByQuery<vinventory>(
                    p => p.OWNER_ID == invTransfer.OWNER_ID
                    && p.SKU_ID == skuId
                    && p.AVAILABLE_QTY > 0
                    && p.SKU_PROPERTY == "ZK08"
                    , true, true);

                CheckInvExists(invs);
                // Null availabilities count as 0. For example, rows with 2 and 3 available sum to
                // 5, so a transferQty of 6 throws and 5 passes.
                CheckAvailableQty(invs.Sum(p => p.AVAILABLE_QTY ?? 0), transferQty);

                #endregion

                #region 2、执行正向库存分配后审核

                InvTransferEditDTO invTransferEditDTO = new InvTransferEditDTO
                {
                    TRANSFER_ID = transferId,
                    InvTransferDetails = OriginalInvTransferDetails(invs, transferQty),
                };

                var invTransferAppService = _unity.Resolve<InvTransferAppService>();

                // The options must be set before OnekeyAllocate so that the status-check flag
                // applies to that call.
                invTransferAppService.SetOptions(new InvTransferServiceOptions
                {
                    IsIgnoreStatusCheck = isIgnoreStatusCheck
                });

                invTransferAppService.OnekeyAllocate(invTransferEditDTO);
                #endregion
            }
        }

        /// <summary>
        /// Emits one detail of quantity 1 per loop pass, while i &lt;= transferQty. A fractional
        /// transferQty of 2.5 therefore yields 2 details. Each pass prefers rows with a non-blank
        /// LOT_ATTR02, ordered by that value, and otherwise takes rows with a blank LOT_ATTR02,
        /// ordered by LOC. For example, row A (LOT_ATTR02 "x", 1 available) and row B (blank, 2
        /// available) with transferQty 3 give A, B, B.
        /// </summary>
        private List<InvTransferDetailEditDTO> OriginalInvTransferDetails(List<vinventory> invs, decimal transferQty)
        {
            List<InvTransferDetailEditDTO> result = new List<InvTransferDetailEditDTO>();

            for (int i = 1; i <= transferQty; i++)
            {
                #region 根据原始数据相关条件，优先获取一个有唯一码的，否则获取一个没指定唯一码的
                var orderInv = invs.OrderBy(p => p.LOT_ATTR02).Where(p => p.AVAILABLE_QTY > 0 && !string.IsNullOrWhiteSpace(p.LOT_ATTR02)).FirstOrDefault();
                if (orderInv == null)
                {
                    orderInv = invs.OrderBy(p => p.LOC).Where(p => p.AVAILABLE_QTY > 0 && string.IsNullOrWhiteSpace(p.LOT_ATTR02)).FirstOrDefault();
                }
                #endregion

                InvTransferDetailEditDTO item = new InvTransferDetailEditDTO();

                // orderInv is not null-checked. CheckAvailableQty is what keeps a row available on
                // every pass when the quantities are whole numbers.
                item.OWNER_ID = orderInv.OWNER_ID;
                item.SKU_OWNER_ID = orderInv.SKU_OWNER_ID;
                item.SKU_ID = orderInv.SKU_ID;
                item.TRANSFER_QTY = 1;
                item.FROM_LOC = orderInv.LOC;
                item.FROM_LOT = orderInv.LOT;
                item.FROM_LPN_ID = orderInv.LPN_ID;
                item.FROM_CASE_ID = orderInv.CASE_ID;
                item.FROM_SKU_PROPERTY = orderInv.SKU_PROPERTY;
                item.FROM_LOT_ATTR02 = orderInv.LOT_ATTR02;
                // Source and target location are the same. Only the SKU property changes, from the
                // source row's value to "ZK02".
                item.TO_SKU_PROPERTY = "ZK02";
                item.TO_LOC = orderInv.LOC;
                // Updates the row's AVAILABLE_QTY in memory only. This lets the AVAILABLE_QTY > 0
                // filters on later passes skip stock that has already been consumed.
                orderInv.AVAILABLE_QTY = CommonMethod.GetDecReduce(orderInv.AVAILABLE_QTY, item.TRANSFER_QTY);
                result.Add(item);
            }

            return result;
        }

        private void CheckAvailableQty(decimal availableQty, decimal transferQty)
        {
            // Only a strictly larger request fails. A transferQty equal to the available quantity
            // is accepted.
            if (transferQty > availableQty)
            {
                throw new BusinessException(C.R("借出数量大于可用库存量,请检查!"));
            }
        }

        private void CheckInvTransferExists(inv_transfer invTransfer)
        {
            if (invTransfer == null)
                throw new BusinessException(C.R("库存转移单不存在或已删除,请检查!"));
        }

        /// <summary>
        /// Resolves its services from UnityTool's container rather than _unity. It takes a NoWait
        /// lock named "CloseInvTransferDetail" on the transfer id.
        /// </summary>
        public void CloseTransfer(string invTransferId)
        {
            var unity = UnityTool.GetUnityContainer();

            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CloseInvTransferDetail",
                invTransferId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                locker.SetWhId(CommonMethod.GetWhGid(unity));
                locker.Lock();

                ///全局代管订单只关闭未分配的转移出库、转移入库，其他状态的不管。
                var invTransferServiceNew = unity.Resolve<InvTransferServiceNew>();
                var cacheInvTransferRelatedData = unity.Resolve<CacheInvTransferRelatedData>();
                // The transfer must be registered before GetOrder and GetDetails can return its
                // cached order and lines.
                cacheInvTransferRelatedData.Register(invTransferId);

                UnitOfWorkWrap.ProhibitCommit();//阻止保存 后面将是同一个连接，所以这里可以先阻止后面的保存.

                var order = cacheInvTransferRelatedData.GetOrder();

                if (order == null)
                {
                    throw new BusinessException(C.R("InvTransferServiceNew_00016").FormatStr(C.R("TRANSFER_ID"), invTransferId));
                }

                var invTransferDetails = cacheInvTransferRelatedData.GetDetails();
                // Only lines still in New status are closed. Lines in any other status are left as
                // they are.
                var invTransferDetailsNew = invTransferDetails?.Where(n => n.TRANSFER_STATUS_SC == InvTransferStatus.New).ToList();
                if (invTransferDetailsNew == null || invTransferDetailsNew.Any() == false)
                {
                    // With nothing to close, the method returns without changing any status or
                    // calling Commit.
                    return;
                }
                // The service is initialised with the order and the release data before statuses
                // change, and later calls on it rely on that setup.
                invTransferServiceNew.Init(cacheInvTransferRelatedData.GetOrder());
                invTransferServiceNew.SetReleaseData(cacheInvTransferRelatedData);

                foreach (var item in invTransferDetailsNew)
                {
                    item.TRANSFER_STATUS_SC = InvTransferStatus.Closed;

                }

                // The newly closed lines are the same objects as in invTransferDetails, so they
                // are excluded here too. The list holds the distinct statuses of lines that are
                // still open.
                List<int> statuss = invTransferDetails.Where(n => n.TRANSFER_STATUS_SC != InvTransferStatus.Closed)
                                .Select(n => n.TRANSFER_STATUS_SC).Distinct().ToList();



                int statusSc = InvTransferStatus.Closed;//明细的状态就设置成关闭是处理这种情况，明细都是关闭的
                bool isAll = false;

                // If no open lines remain, the order becomes Closed with isAll true. If every open
                // line shares one status, the order takes that status. If the open lines have
                // mixed statuses, the highest one is used with isAll false.
                if (statuss == null || statuss.Any() == false)//明细都是关闭的。
                {
                    statusSc = InvTransferStatus.Closed;

                    isAll = true;
                }
                else
                if (statuss?.Count == 1)//明细的状态一样
                {
                    statusSc = statuss.First();

                    isAll = true;
                }
                else
                if (statuss?.Count > 1)//部分明细取消，部分明细未取消。这个时候取最大的状态
                {
                    statusSc = statuss.Max(n => n);

                    isAll = false;
                }

                if (isAll)
                {
                    order.TRANSFER_STATUS_SC = statusSc;
                }
                else
                {
                    // For example, if the highest remaining status is 40, the order is set to 35.
                    order.TRANSFER_STATUS_SC = statusSc - 5; //部分关闭了，单据状态作特殊处理。
                }



                // Passes the chosen status and the all-same flag, matching what was written to the
                // order above.
                invTransferServiceNew.UpdateOrderProcess(statusSc, isAll);

                invTransferServiceNew.Operation(SCM.WMS7.Service.OperationLog.Operation.Close);

                // ResetCommit must run before Commit, or the commit blocked at the start would
                // still be suppressed.
                UnitOfWorkWrap.ResetCommit();
                UnitOfWorkWrap.Commit();
            }
        }

        /// <summary>
        /// 新版设计 借入确认
        /// </summary>
        /// <param name="transferId">转移出库单号</param>
        /// <param name="details">转移出库明细</param>
        public void BorrowConfirmNew(string transferId, List<InvTransferDetailEditDTO> details)
        {
            // Details are checked first because the lock list below reads their LINE_IDs.
            CheckEmptys(details);

            List<OrderDetailAction> lockLists = new List<OrderDetailAction> {
                    new OrderDetailAction
                    {
                        OrderId = transferId,
                        LineIds=details.Select(p=>p.LINE_ID).ToList(),
                    }
                };

            // The lock is named "InvTransferAllocate" and covers this transfer and the listed line
            // ids.
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("InvTransferAllocate", lockLists))
            {
                locker.SetExpireTime(300000);//5分钟过期
                locker.SetWhId(CommonMethod.GetWhGid(_unity));
                locker.Lock();

                #region 前置数据校验
                var lineIds = details.Select(p => p.LINE_ID).Distinct().ToList();
                List<int> status = new List<int>() { InvTransferStatus.Allocated };
                // Loads with row locks only the requested lines that are still Allocated. Lines in
                // other statuses are left out of the confirmation.
                var invTransferDetails = _repo.GetByQuery<SCM.WMS7.Model.Models.inv_transfer_detail>(p => lineIds.Contains(p.LINE_ID) && p.TRANSFER_ID == transferId && status.Contains(p.TRANSFER_STATUS_SC), lock_: true);
                CheckDetailExists(invTransferDetails);

                //判断前端数据是否发生变化，发生变化，抛出异常,便于及时发现。
                foreach (var detail in invTransferDetails)
                {
                    // The lines were queried by ids taken from details, so a match always exists.
                    // If details contains a duplicate LINE_ID, the first one wins.
                    var dtoItem = details.First(p => p.LINE_ID == detail.LINE_ID);
                    detail.TRD_UDF6 = dtoItem.TRD_UDF6;
                    // A change in source location or unique code since the client loaded the data
                    // aborts the confirmation before any commit.
                    if (dtoItem.FROM_LOC != detail.FROM_LOC)
                    {
                        throw new BusinessException($"{transferId}-{detail.LINE_ID},原货位发生变化");
                    }
                    if (detail.TO_LOT_ATTR02 != dtoItem.TO_LOT_ATTR02)
                    {
                        throw new BusinessException($"{transferId}-{detail.LINE_ID},唯一码发生变化");
                    }
                } 
                #endregion

                UnitOfWorkWrap.ProhibitCommit();//阻止保存 后面将是同一个连接，所以这里可以先阻止后面的保存.

                // Init, SetProcessData and Confirm must run in this order. Confirm works on the
                // pick details supplied just before it.
                invTransferServiceNew.Init(transferId);

                var invTransferPickDetails = _repo.GetByQuery<SCM.WMS7.Model.Models.inv_transfer_pick_detail>(p => p.TRANSFER_ID == transferId && lineIds.Contains(p.LINE_ID));

                invTransferServiceNew.SetProcessData(invTransferPickDetails);

                invTransferServiceNew.Confirm();

                #region 库存必须在通过逆向的，将可用修正为正确的值
                // These options are set after Confirm, so they affect the reverse transfer created
                // below rather than the confirmation.
                var options = new InvTransferServiceOptions()
                {
                    IsUpdateOrder = true,
                    IsIgnoreStatusCheck = true,
                    IsNotCheckInv = true,
                };

                invTransferServiceNew.SetOptions(options);
                var order = invTransferServiceNew.Order;
                #endregion

                //借出有生成逆向单ZY02
                string skpProperty = "ZY02";

                // Builds the reverse transfer from the confirmed order, its lines and its pick
                // details, using the property "ZY02".
                CreateReturnInvTransfer(order, invTransferDetails, invTransferPickDetails, skpProperty);

                // A single Commit after ResetCommit saves the confirmation and the reverse
                // transfer together.
                UnitOfWorkWrap.ResetCommit();
                UnitOfWorkWrap.Commit();
            }
        }

        /// <summary>
        /// 保存转移出库的确认-修改逻辑
        /// </summary>
        /// <param name="detail">转移出库明细</param>
        /// <param name="dtoItem">转移出库dto</param>
        private void UpdateConfirmFlag(inv_transfer_detail detail, InvTransferDetailEditDTO dtoItem)
        {
            // Copies only TO_LOT_ATTR06 and TRD_UDF6 from the DTO. The other fields of the entity
            // are left unchanged.
            detail.TO_LOT_ATTR06 = dtoItem.TO_LOT_ATTR06;      //驱动前端判断是否需要调连接口开启通道的标识
            detail.TRD_UDF6 = dtoItem.TRD_UDF6;                //灯光
            InvTransferDetailEditDTO dtoTemp = new InvTransferDetailEditDTO();
            // The updated entity is mapped into a fresh DTO so that SendMessage receives the saved
            // values.
            SCM.WMS7.DTO.AutoMapper.Extend(dtoTemp, detail);
            this.invTransferServiceNew.SendMessage(dtoTemp, "库存转移明细编辑");
            // Audit fields are filled before the entity is queued for update.
            AutoFillModelData(detail);
            _repo.Update(detail);
        }
    }
}
