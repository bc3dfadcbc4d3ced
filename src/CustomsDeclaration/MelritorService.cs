/*
 * Binds shipping containers to pick records, bulk-edits the extension (UDF) records of shipping
 * orders and their lines, and recomputes the volume and weight of shipped orders from their
 * receipt lines. Every collaborator is resolved from the one work context given to the
 * constructor. All reads and writes go through _repo, and staged changes are only persisted by
 * _unitofWork.Commit. The two UDF methods are all-or-nothing: each runs its rows inside one
 * ReadCommitted transaction and returns one result per row. The volume refresh makes a single
 * commit at the end, with no explicit transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.ReceiptManage;
using SCM.WMS7.Service.SkuManage;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 接口服务
    /// </summary>
    public class MelritorService: BaseService
    {

        /// <summary>
        /// Work context that the constructor resolves every collaborator from;
        /// PickRelationContainer also resolves a new ShippingContainerService from it on each call.
        /// </summary>
        IWmsWorkContext _unity;
        /// <summary>
        /// Repository used for every query and for staging updates; nothing it stages is saved
        /// until _unitofWork.Commit runs.
        /// </summary>
        Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;
        /// <summary>
        /// Owns the EF context whose Database opens the transactions below; Commit(true) saves
        /// staged changes and Reset is called before every rollback.
        /// </summary>
        Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitofWork;
        NextNumGenService _nextNumberGenService;
        WHConfigQueryDTO _whModel;

        InboundFunction _inboundFunction;
        CacheLocInfo _cacheLocInfo;
        AllocationProcessor _allocationProc;
        vinventory _inv;
        InvInfoService _invInfoService;
        ReceiptService _serviceReceipt;
        InboundInfoService _inboundservice;
        SkuPackService _skuPackService;
        InboundCommonMethod _incommonmethod;
        OutboundInfoService _outboundInfoService;

        /// <summary>
        /// Each collaborator is resolved once, here, so the service keeps the instances it got at
        /// construction for its lifetime.
        /// </summary>
        public MelritorService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            _unitofWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _inboundFunction = unity.Resolve<InboundFunction>();
            _cacheLocInfo = unity.Resolve<CacheLocInfo>();
            _allocationProc = unity.Resolve<AllocationProcessor>();
            _invInfoService = unity.Resolve<InvInfoService>();
            _serviceReceipt = unity.Resolve<ReceiptService>();
            _inboundservice = unity.Resolve<InboundInfoService>();
            _skuPackService = unity.Resolve<SkuPackService>();
            _incommonmethod = unity.Resolve<InboundCommonMethod>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
        }

        /// <summary>
        /// 当前登录用户
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Fetched lazily on first read and then cached; if UserContext.GetLoginUser returns null,
        /// _user stays null and the next read asks again.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                    return _user;
                }
                else
                {
                    return _user;
                }
            }
        }
        private string _ssid = null;
        /// <summary>
        /// Same lazy caching as LoginUser: a null session id is not cached, so it is fetched again
        /// on the next read.
        /// </summary>
        private string SsID
        {
            get
            {
                if (_ssid == null)
                {
                    _ssid = UserContext.GetUserSessionID();
                }
                return _ssid;
            }
        }

        
        /// <summary>
        /// 分配容器分配multipick容器号
        /// </summary>
        public void PickRelationContainer(string orderId, string skuId, string containerid, string containertype, decimal qty,string cartonno, bool isReview)
        {
            // The container is loaded by its id alone, and its existence and status are checked
            // before any pick record is examined.
            ShippingContainerService containerServ = _unity.Resolve<ShippingContainerService>();
            containerServ.SetData(containerid, null, null, null, null, null, null);
            containerServ.CheckExist();
            // The review path passes Review as well as PartReview to SetOperationStatus; the plain
            // path passes PartReview only.
            if (isReview)
            {
                containerServ.SetOperationStatus(ShippingContainerStatus.PartReview, ShippingContainerStatus.Review);
            }
            else
            {
                containerServ.SetOperationStatus(ShippingContainerStatus.PartReview);
            }

            // The binding type is optional. When it is given, it must be a detail of the
            // CONTAINER_BINDING_TYPE code setting or a business exception is raised; otherwise it
            // is written onto the container header.
            if (!string.IsNullOrEmpty(containertype))
            {
                SysCodeSetting sysSvr = new SysCodeSetting(SysCodeSetting.CONTAINER_BINDING_TYPE, _unity);
                if (sysSvr.GetDetail(containertype) == null)
                {
                    throw new BusinessException(C.R("WMSMelritorController_000671"));
                }
                containerServ.Order.CONTAINER_BINDING_TYPE = containertype;
            }
            #region  容器拣货关系 
            // Both lists are narrowed to the same order and SKU pair, so only picks of that SKU on
            // that order can receive the quantity.
            var containerPickRelation = _repo.GetByQuery<shipping_container_detail>(w => w.SHIPPING_ORDER_ID == orderId && w.SKU_ID == skuId);
            var pickDetails = _repo.GetByQuery<shipping_pick_detail>(w => w.SHIPPING_ORDER_ID == orderId && w.SKU_ID == skuId);
            var bingpickids = pickDetails.Select(s => s.PICK_ID).ToList();
            //已绑定容器的拣货记录
            var alreadyBindedContainers = containerPickRelation.Where(w=>bingpickids.Contains(w.PICK_ID)).GroupBy(g => g.PICK_ID);
            var pickDetailsForContainer = new List<shipping_pick_detail>();
            // sQty is the amount still to place. Each pick that is used subtracts its share, and
            // the pick loops stop once it reaches 0.
            decimal sQty = qty;//暂存qty
            if (alreadyBindedContainers.Any())
            {
                //已绑定容器的数量加上当前分配绑定容器的数量与容器拣货记录的拣货记录中的数量+拣货数量进行比较 匹配拣货记录
                foreach (var item in alreadyBindedContainers)
                {
                    // First always finds a match, because every group key was filtered to a
                    // PICK_ID taken from pickDetails.
                    var pick_detail = pickDetails.First(w => w.PICK_ID == item.Key);//拣货记录信息
                    // cp is PICKED_QTY plus SHIPPED_QTY. A pick that already has container lines
                    // is reused only while cp is more than what is already bound.
                    var cp = CommonMethod.GetDecPlus(new decimal?[] {
                        pick_detail.PICKED_QTY,
                        pick_detail.SHIPPED_QTY });
                    var alreadyBindQty = item.Sum(s => s.SCONTAINER_QTY);
                    if (cp > ((alreadyBindQty ?? 0)))
                    {
                        //计算拣货记录剩余可分配的数量
                        decimal _qty = CommonMethod.GetDecReduce(new decimal?[] {
                        new decimal?(CommonMethod.GetDecPlus(new decimal?[] { pick_detail.PICKED_QTY, pick_detail.SHIPPED_QTY })),
                        item.Sum(s=>s.SCONTAINER_QTY)
                        });

                        if (sQty >= _qty)
                        {
                            sQty -= _qty;
                        }
                        else
                        {
                            _qty = sQty;
                            sQty = 0;
                        }
                        // PICKED_QTY on the loaded pick is overwritten with the amount to bind,
                        // because GenerateContainerDetails reads that field as SCONTAINER_QTY.
                        pick_detail.PICKED_QTY = _qty;
                        pickDetailsForContainer.Add(pick_detail);
                        if (sQty == 0)
                        {
                            break;
                        }
                    }
                }
            }
            //分配容器后数量大于0
            if (sQty > 0)
            {
                var alreadyBingPickIds = alreadyBindedContainers.Select(s => s.Key).ToList();
                var otherPickDetails = pickDetails.Where(w => !alreadyBingPickIds.Contains(w.PICK_ID)).OrderBy(o=>o.PICK_ID).ToList();
                if (otherPickDetails.Any())
                {
                    //有无可绑定容器的拣货记录分配量等于qty的
                    if (otherPickDetails.Any(a => a.PICKED_QTY + a.SHIPPED_QTY == sQty))
                    {
                        var pick = otherPickDetails.First(f => f.PICKED_QTY + f.SHIPPED_QTY == sQty);
                        pick.PICKED_QTY = sQty;
                        pickDetailsForContainer.Add(pick);
                        sQty = 0;
                    }
                    else
                    {
                        // With no exact match, picks are filled greedily up to their PICKED_QTY
                        // plus SHIPPED_QTY until the remainder is used up.
                        foreach (var pickdetail in otherPickDetails)
                        {
                            decimal _qty = CommonMethod.GetDecPlus(new decimal?[] { pickdetail.PICKED_QTY, pickdetail.SHIPPED_QTY });
                            if (sQty >= _qty)
                            {
                                sQty -= _qty;
                            }
                            else
                            {
                                _qty = sQty;
                                sQty = 0;
                            }
                            pickdetail.PICKED_QTY = _qty;
                            pickDetailsForContainer.Add(pickdetail);
                            if (sQty == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            // Quantity that no pick can hold aborts the call before AddDetails, so no container
            // line is added for a partial allocation.
            if (sQty > 0)
            {
                throw new BusinessException(C.R("WMSMelritorController_000672"));
            }
            // Each line is stamped with cartonno in SCONTAINER_DUDF1, including when cartonno is
            // null. On the review path, REVIEW_QTY is set equal to the bound quantity.
            var containerDetails = GenerateContainerDetails(pickDetailsForContainer, containerServ);
            foreach (var item in containerDetails)
            {
                if (isReview)
                {
                    item.REVIEW_QTY = item.SCONTAINER_QTY;
                }
                item.SCONTAINER_DUDF1 = cartonno;
            }
            containerServ.AddDetails(containerDetails);
            #endregion
        }

        /// <summary>
        /// One container line per pick record, binding its PICKED_QTY (set above to the quantity to bind)
        /// with the pick's order, owner, SKU and lot, on the container containerServ holds.
        /// </summary>
        private List<ShippingContainerDetailEditDTO> GenerateContainerDetails(List<shipping_pick_detail> picks, ShippingContainerService containerServ)
        {
            // One DTO per pick, in list order. The warehouse and container ids come from the
            // container header that containerServ loaded, and an empty list yields an empty
            // result.
            return picks.Select(p => new ShippingContainerDetailEditDTO
            {
                WH_ID = containerServ.Order.WH_ID,
                SHIPPING_CONTAINER_ID = containerServ.Order.SHIPPING_CONTAINER_ID,
                SHIPPING_ORDER_ID = p.SHIPPING_ORDER_ID,
                PICK_ID = p.PICK_ID,
                OWNER_ID = p.OWNER_ID,
                SKU_ID = p.SKU_ID,
                SKU_NAME = p.SKU_NAME,
                LOT = p.LOT,
                WAVE_ID = p.WAVE_ID,
                SCONTAINER_QTY = p.PICKED_QTY
            }).ToList();
        }

        /// <summary>
        /// 修改交货单多终端扩展信息
        /// </summary>
        public List<SyncResult> ModifyShippingDetailUdf(List<ShippingOrderDetailUdfEditDTO> shippingOrderDetailUdfs)
        {
            // Each input row gets exactly one entry here. An unexpected failure outside the row
            // loop appends one more.
            var results = new List<SyncResult>();
            // A null or empty list is rejected before any transaction is opened.
            CheckDetailUdf(shippingOrderDetailUdfs);
            //交货单
            var shippingOrderId = shippingOrderDetailUdfs.Select(g => g.SHIPPING_ORDER_ID).Distinct().ToList();
            // One ReadCommitted transaction covers every row, so either all UDF updates are saved
            // or none are.
            using (var transcation = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    var shippingOrders = _repo.GetByIDs<shipping_order>(s => s.SHIPPING_ORDER_ID, shippingOrderId, true);
                    var shippingOrderDetail = _repo.GetQueryableByQuery<shipping_order_detail>(s => shippingOrderId.Contains(s.SHIPPING_ORDER_ID));
                    var shippingOrderDetailUdf = _repo.GetQueryableByQuery<shipping_detail_udf>(s => shippingOrderId.Contains(s.SHIPPING_ORDER_ID));

                    foreach (var detailUdfModel in shippingOrderDetailUdfs)
                    {
                        try
                        {
                            var shippingModel = shippingOrders.FirstOrDefault(f => f.SHIPPING_ORDER_ID == detailUdfModel.SHIPPING_ORDER_ID);
                            // A row fails if its order is not found or is cancelled; the other
                            // rows are still processed.
                            if (shippingModel == null || shippingModel.ORDER_STATUS_SC == OrderOptionStep.Cancelled)
                            {
                                throw new BusinessException(string.Format(C.R("WMSMelritorController_000763"), detailUdfModel.SHIPPING_ORDER_ID));
                            }
                            // The order line must match order, LINE_ID and SKU_ID, but the UDF
                            // record below is looked up by order and LINE_ID only.
                            var OrderDetailModel = shippingOrderDetail.FirstOrDefault(w=>w.SHIPPING_ORDER_ID==detailUdfModel.SHIPPING_ORDER_ID&&w.LINE_ID==detailUdfModel.LINE_ID&&w.SKU_ID==detailUdfModel.SKU_ID);
                            if (OrderDetailModel == null )
                            {
                                throw new BusinessException(string.Format(C.R("WMSMelritorController_000765"), detailUdfModel.SHIPPING_ORDER_ID, detailUdfModel.LINE_ID, detailUdfModel.SKU_ID));

                            }
                            var udfModel = shippingOrderDetailUdf.FirstOrDefault(w=>w.SHIPPING_ORDER_ID == detailUdfModel.SHIPPING_ORDER_ID && w.LINE_ID == detailUdfModel.LINE_ID );
                            if (udfModel == null )
                            {
                                throw new BusinessException(string.Format(C.R("WMSMelritorController_000764"), detailUdfModel.SHIPPING_ORDER_ID, detailUdfModel.LINE_ID));
                            }
                            // MapData copies the DTO values onto the loaded UDF entity, and Update
                            // stages it for the commit.
                            CommonMethod.MapData(detailUdfModel, udfModel);
                            _repo.Update(udfModel);
                            results.Add(new SyncResult() { DATA = detailUdfModel, IS_OK = "Y", ERROR_MSG = string.Empty });
                        }
                        catch (Exception ex)
                        {
                            // Per-row errors are caught, so a bad row records its message and does
                            // not stop the loop.
                            results.Add(new SyncResult() { DATA = detailUdfModel, IS_OK = "N", ERROR_MSG = ex.Message });
                        }
                    }
                    // Any failed row turns every result to N and rolls everything back. For
                    // example, with three rows where only row 2 fails, all three come back N, and
                    // only row 2 carries an error message.
                    if (results.Any(a => a.IS_OK == "N"))
                    {
                        results.ForEach(f => { f.IS_OK = "N"; });
                        try
                        {
                            // Reset runs before the rollback; an error from either is only logged
                            // at debug level, and the results are still returned.
                            _unitofWork.Reset();
                            transcation.Rollback();
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogDebug(ex.Message);
                        }
                        return results;
                    }
                    // The unit of work saves inside the open transaction first, and the
                    // transaction commit then makes those saves permanent.
                    _unitofWork.Commit(true);
                    transcation.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _unitofWork.Reset();
                        transcation.Rollback();
                    }
                    catch (Exception e)
                    {
                        LogEx.LogDebug(e.Message);
                    }
                    LogEx.LogError("异常:" + ex.Message + ex.StackTrace);
                    results.ForEach(f => { f.IS_OK = "N"; });
                    results.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return results;
        }

        /// <summary>
        /// 修改交货单多终端扩展信息
        /// </summary>
        public List<SyncResult> ModifyShippingUdf(List<ShippingOrderUdfEditDTO> shippingOrderUdfs)
        {
            var results = new List<SyncResult>();
            // The same empty-list check as for line UDFs, made before the transaction opens.
            CheckOrderUdf(shippingOrderUdfs);
            //交货单
            var orderIds = shippingOrderUdfs.Where(w => !string.IsNullOrEmpty(w.SHIPPING_ORDER_ID)).Select(g => g.SHIPPING_ORDER_ID).Distinct().ToList();
            var externalIds = shippingOrderUdfs.Where(w => !string.IsNullOrEmpty(w.EXTERNAL_ORDER_ID)).Select(g => g.EXTERNAL_ORDER_ID).Distinct().ToList();
            // A batch is rejected when StringHelper.IsEmpty reports neither list empty, so one
            // call uses a single kind of id.
            if (!StringHelper.IsEmpty(orderIds) && !StringHelper.IsEmpty(externalIds))
            {
                throw new BusinessException(C.R("WMSMelritorController_000761"));
            }
            using (var transcation = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    // The order filter gets a Contains condition only for the id list that has
                    // entries.
                    var where = new DefaultLambdaExpression<shipping_order>();
                    if (orderIds.Any())
                    {
                        where.Contains("SHIPPING_ORDER_ID", orderIds);
                    }
                    if (externalIds.Any())
                    {
                        where.Contains("EXTERNAL_ORDER_ID", externalIds);
                    }
                    var shippingOrders = _repo.GetByQuery<shipping_order>(where.GetExpression(), true, false);
                    var orderIdList = shippingOrders.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    // UDF records are loaded only for orders that were actually found, keyed by
                    // their SHIPPING_ORDER_ID.
                    var shippingOrderUdfList = _repo.GetByIDs<shipping_udf>(s => s.SHIPPING_ORDER_ID, orderIdList, false);
                    foreach (var udfModel in shippingOrderUdfs)
                    {
                        try
                        {
                            // A row with an EXTERNAL_ORDER_ID is first matched on that id. If it
                            // is blank or unmatched, the row falls back to SHIPPING_ORDER_ID.
                            var shippingModel = (string.IsNullOrEmpty(udfModel.EXTERNAL_ORDER_ID) ? null : shippingOrders.FirstOrDefault(f => f.EXTERNAL_ORDER_ID == udfModel.EXTERNAL_ORDER_ID)) ?? shippingOrders.FirstOrDefault(f => f.SHIPPING_ORDER_ID==udfModel.SHIPPING_ORDER_ID);
                            if (shippingModel == null || shippingModel.ORDER_STATUS_SC == OrderOptionStep.Cancelled)
                            {
                                throw new BusinessException(string.Format(C.R("WMSMelritorController_000762"), udfModel.SHIPPING_ORDER_ID, udfModel.EXTERNAL_ORDER_ID));
                            }
                            var shippingOrderUdfModel = shippingOrderUdfList.FirstOrDefault(w=>w.SHIPPING_ORDER_ID==shippingModel.SHIPPING_ORDER_ID);
                            // A missing UDF record reports the same message as a missing or
                            // cancelled order.
                            if (shippingOrderUdfModel == null)
                            {
                                throw new BusinessException(string.Format(C.R("WMSMelritorController_000762"), udfModel.SHIPPING_ORDER_ID, udfModel.EXTERNAL_ORDER_ID));
                            }
                            CommonMethod.MapData(udfModel, shippingOrderUdfModel);
                            _repo.Update(shippingOrderUdfModel);
                            // DATA_ID is the row's SHIPPING_ORDER_ID as sent, so it is null for
                            // rows that named their order only by external id.
                            results.Add(new SyncResult() { DATA_ID = udfModel.SHIPPING_ORDER_ID, IS_OK = "Y", ERROR_MSG = string.Empty });
                        }
                        catch (Exception ex)
                        {
                            results.Add(new SyncResult() { DATA_ID = udfModel.SHIPPING_ORDER_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                        }
                    }
                    // The same all-or-nothing rule as the line-level method: one failed row marks
                    // every result N and rolls back.
                    if (results.Any(a => a.IS_OK == "N"))
                    {
                        results.ForEach(f => { f.IS_OK = "N"; });
                        try
                        {
                            _unitofWork.Reset();
                            transcation.Rollback();
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogDebug(ex.Message);
                        }
                        return results;
                    }
                    _unitofWork.Commit(true);
                    transcation.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _unitofWork.Reset();
                        transcation.Rollback();
                    }
                    catch (Exception e)
                    {
                        LogEx.LogDebug(e.Message);
                    }

                    LogEx.LogError("异常:"+ex.Message+ex.StackTrace);
                    // As in the line-level method, an unexpected error marks every row failed and
                    // adds one extra result with no DATA_ID, after any per-row results.
                    results.ForEach(f => { f.IS_OK = "N"; });
                    results.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return results;
        }

        /// <summary>
        /// 数据校验
        /// </summary>
        private void CheckDetailUdf(List<ShippingOrderDetailUdfEditDTO> data)
        {
            // Only presence is checked here; order, line and UDF existence are checked per row
            // inside the transaction.
            if (data == null || !data.Any())
            {
                throw new BusinessException(C.R("WMSController_000410"));
            }

        }
        /// <summary>
        /// 数据校验
        /// </summary>
        private void CheckOrderUdf(List<ShippingOrderUdfEditDTO> data)
        {
            // Only presence is checked; order lookup and cancellation are checked per row.
            if (data == null || !data.Any())
            {
                throw new BusinessException(C.R("WMSController_000410"));
            }

        }
        

        /// <summary>
        /// 刷新包装单体积与重量信息
        /// </summary>
        /// <param name="id">发货单号</param>
        /// <returns></returns>
        public SyncResult UpdateVolumnAndWgt(string id)
        {
            // The setting value is used as a string of owner ids. An unset or empty value stops
            // the call before any order is read.
            var owner = CacheSysSetting.GetSettingValue(_unity, "SYS-chrwms-10001", null, false);
            if (string.IsNullOrEmpty(owner))
            {
                throw new BusinessException("SYS-chrwms-10001未设置货主");
            }
            // id is a comma-separated list in which empty entries are dropped, so "A,,B" becomes A
            // and B. A value with no entries is rejected.
            var idArr = id.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (idArr.Count == 0)
            {
                throw new BusinessException("请选择需要操作的记录");
            }

            // Ids that match no order are ignored; the call fails only when none match.
            var orders = this._repo.GetByIDs<shipping_order>(c => c.SHIPPING_ORDER_ID, idArr, false);
            if (orders.Count == 0)
            {
                throw new BusinessException("未找到发货订单");
            }
            List<int> operStatus = new List<int>() {
                OrderStatus.PartShipped,
                OrderStatus.Shipped,
                OrderStatus.Closed
            };
            // One order outside PartShipped, Shipped or Closed rejects the whole call before any
            // order is changed.
            if (orders.Any(c => operStatus.Contains(c.ORDER_STATUS_SC) == false))
            {
                throw new BusinessException("非部分发货、发货、关闭状态不允许操作");
            }

            foreach (var itemOrder in orders)
            {
                // Owners are tested with a string Contains on the setting value, so an order is
                // processed when its OWNER_ID appears anywhere in that text; other orders are
                // skipped silently.
                if (!owner.Contains(itemOrder.OWNER_ID))
                {
                    continue;
                }
                try
                {
                    // The shipping history rows drive everything: their receipt ids and receipt
                    // line ids select the receipt lines, and their order line ids select the
                    // shipping order lines.
                    var details = _repo.GetByQuery<shipping_detail_history>(c => c.SHIPPING_ORDER_ID == itemOrder.SHIPPING_ORDER_ID, true, false);
                    var receiptIds = details.Select(c => c.RECEIPT_ID).Distinct().ToList();
                    var lineIds = details.Select(c => c.RECEIPT_LINE_ID).Distinct().ToList();


                    // Receipt ids and line ids are filtered as separate lists, so the lookup below
                    // matches each history row on both values together.
                    var receiptDetail = _repo.GetByQuery<receipt_detail>(c => receiptIds.Contains(c.RECEIPT_ID) && lineIds.Contains(c.LINE_ID), true, false);


                    var shippingLineIds = details.Select(c => c.ORDER_LINE_ID).Distinct().ToList();
                    var shippingDetail = _repo.GetByQuery<shipping_order_detail>(c => c.SHIPPING_ORDER_ID == itemOrder.SHIPPING_ORDER_ID && shippingLineIds.Contains(c.LINE_ID), true, false);

                    foreach (var item in details)
                    {
                        var receipt = receiptDetail.FirstOrDefault(c => c.RECEIPT_ID == item.RECEIPT_ID && c.LINE_ID == item.RECEIPT_LINE_ID);
                        if (receipt != null)
                        {
                            // A null GROSS_WGT on the loaded receipt line is replaced with 0
                            // before it is copied, so history weights are never null for a matched
                            // receipt.
                            receipt.GROSS_WGT = receipt.GROSS_WGT ?? 0;

                            item.VOLUME = receipt.VOLUME;
                            item.GROSS_WGT = receipt.GROSS_WGT;

                            // Totals are the unit value times SHIPPED_QTY. For example, volume 0.2
                            // and 15 shipped gives 3. A null volume or quantity leaves the total
                            // volume null.
                            item.TOTAL_VOLUME = receipt.VOLUME * item.SHIPPED_QTY;
                            item.TOTAL_GROSS_WGT = receipt.GROSS_WGT * item.SHIPPED_QTY;

                            // The matching order line takes the same unit values. Its total weight
                            // treats a null weight or quantity as 0, while its total volume stays
                            // nullable.
                            var shippingDetailItem = shippingDetail.FirstOrDefault(c => c.LINE_ID == item.ORDER_LINE_ID);
                            if (shippingDetailItem != null)
                            {
                                shippingDetailItem.VOLUME = receipt.VOLUME;
                                shippingDetailItem.GROSS_WGT = receipt.GROSS_WGT;

                                shippingDetailItem.TOTAL_VOLUME = receipt.VOLUME * shippingDetailItem.SHIPPED_QTY;
                                shippingDetailItem.TOTAL_GROSS_WGT = (receipt.GROSS_WGT ?? 0) * (shippingDetailItem.SHIPPED_QTY ?? 0);
                            }

                        }
                    }

                    // Order totals are summed from the history rows read again after the updates;
                    // Sum over nullable decimals skips nulls.
                    var orderDetails = this._repo.GetByQuery<shipping_detail_history>(c => c.SHIPPING_ORDER_ID == itemOrder.SHIPPING_ORDER_ID, true, false);
                    if (orderDetails.Count > 0)
                    {
                        itemOrder.TOTAL_VOLUME = orderDetails.Sum(c => c.TOTAL_VOLUME);
                        itemOrder.TOTAL_GROSS_WGT = orderDetails.Sum(c => c.TOTAL_GROSS_WGT);
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one order resets the unit of work and returns that order's
                    // failure at once. Later orders are not processed, and nothing staged for
                    // earlier orders is committed, because Commit below is never reached.
                    try
                    {
                        _unitofWork.Reset();
                        return new SyncResult() { IS_OK = "N", DATA_ID = itemOrder.SHIPPING_ORDER_ID, ERROR_MSG = ex.Message };
                    }
                    catch (Exception e)
                    {
                        LogEx.LogDebug(e.Message);
                    }

                }


            }

            // A single commit saves every order processed in the loop, and success is reported
            // without per-order detail.
            this._unitofWork.Commit(true);
            return new SyncResult() { IS_OK = "Y", ERROR_MSG = string.Empty };
        }
    }
}
