/*
 * Drives a stock transfer order through its later steps: cancelling allocated picks, confirming
 * picks, closing the order and deleting its lines. Init loads or adopts the order and clears the
 * cached lines, picks and status rows, so Init must come before any operation. Details,
 * ProcessData and AllProcess load lazily from the repository unless SetDetails, SetProcessData or
 * SetAssignPickDetails supplied them first. Each operation runs its checks, edits the detail and
 * pick entities, posts inventory changes through InvTransRecord.ExecuteSpInventory, and ends with
 * a single unitofWork.Commit. Batch callers can swap in shared caches and related data through the
 * Set methods before calling an operation.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Logger;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.Cloud;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WebWork.IService;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.AES;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.WebApi.QuantityControlApi;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Dapper;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 库存调拨
    /// </summary>
    public partial class InvTransferServiceNew : BaseService, IInvTransferServiceNew
    {
        /// <summary>
        /// Container the constructor resolves every dependency from; it is also passed on to
        /// invTrans, message and setting helpers.
        /// </summary>
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitofWork;
        private SCM.WMS7.Service.Common.CacheOwnerInfo ownerInfo;
        private SCM.WMS7.Service.Common.Cache.CacheLotData lotData;
        private SCM.WMS7.Service.Common.Cache.CacheLocationData locData;
        private SCM.WMS7.Service.Common.Cache.CacheParterData parterData;
        private SCM.WMS7.Service.Common.Cache.CacheKeyLotData _keyLotInfo;
        private List<lot_key_attribute> _skuKeyLotAttributes;
        private List<lot_attribute> _skuLotAttributes;
        private SCM.WMS7.Service.IService.ISkuPackService skuPackService;
        private SCM.WMS7.Service.Tools.MessageTool message;
        private InvFunction invFunction;
        private SCM.WMS7.Service.Outbound.OutboundCommonMethod _commonMethod;
        private InvTransferServiceOptions options;
        /// <summary>
        /// True only while new lines are being added; Init resets it to false, which makes
        /// UpdateOrderQty subtract instead of add.
        /// </summary>
        private bool isCreate;
        private inv_transfer order;
        private List<inv_transfer_detail> details;
        private List<inv_transfer_pick_detail> processData;
        private List<string> toLocIds;
        /// <summary>
        /// Quantity to allocate per detail, stored by the dictionary overload of SetDetails.
        /// </summary>
        private Dictionary<inv_transfer_detail, decimal> assignDetails;
        /// <summary>
        /// Pick-to-quantity map; when non-empty, CancelAllocate and Confirm act only on its keys
        /// and use its values in place of each pick's TRANSFER_QTY.
        /// </summary>
        private Dictionary<inv_transfer_pick_detail, decimal> assignPickDetails;
        private Dictionary<string, List<vinventory>> allInvs;
        private Dictionary<string, decimal> invUseds;
        /// <summary>
        /// Running total for this instance; Confirm adds to it only after Commit returns, so a
        /// commit that throws leaves it unchanged.
        /// </summary>
        private decimal _totalProcessQty;
        private InvTransRecord InvTransRecord;
        private CacheInvTransferRelatedData relatedData;
        /// <summary>
        /// Every read registers the current order's TRANSFER_ID first, so queries such as
        /// GetDetails run against that order; order must already be set.
        /// </summary>
        private CacheInvTransferRelatedData cacheInvTransferRelatedData { get { relatedData.Register(order.TRANSFER_ID); return relatedData; } }
        private IOperationLogProcessor operationLogProcessor;
        private InvCommonMethod invCommonMethod;
        private bool IsLoadData { get; set; }

        /// <summary>
        /// 设置的选项; without SetOptions the defaults apply
        /// </summary>
        private InvTransferServiceOptions Options => options ??= new InvTransferServiceOptions();

        /// <summary>
        /// 公共字段填充 (the service itself is the BaseService that fills them)
        /// </summary>
        private Quantum.FrameWorkCore.BaseClass.Service.BaseService FillService => this;

        /// <summary>
        /// Resolves every collaborator up front; the lot, location, owner and related-data caches
        /// can be replaced later through the Set methods so that a batch shares loaded data.
        /// </summary>
        public InvTransferServiceNew(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitofWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            ownerInfo = unity.Resolve<SCM.WMS7.Service.Common.CacheOwnerInfo>();
            lotData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheLotData>();
            locData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheLocationData>();
            parterData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheParterData>();
            skuPackService = unity.Resolve<SCM.WMS7.Service.IService.ISkuPackService>();
            message = unity.Resolve<SCM.WMS7.Service.Tools.MessageTool>();
            invFunction = unity.Resolve<InvFunction>();
            _commonMethod = unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>();
            InvTransRecord = unity.Resolve<InvTransRecord>();
            relatedData = unity.Resolve<CacheInvTransferRelatedData>();
            operationLogProcessor = unity.Resolve<IOperationLogProcessor>();
            invCommonMethod = unity.Resolve<InvCommonMethod>();
        }

        /// <summary>
        /// 当前库存转移单
        /// </summary>
        public inv_transfer Order => order;

        /// <summary>
        /// 当前库存转移单的明细 (首次读取时加载)
        /// </summary>
        public List<inv_transfer_detail> Details => details ??= repo.GetByQuery<inv_transfer_detail>(d => d.TRANSFER_ID == order.TRANSFER_ID);

        /// <summary>
        /// 当前库存转移单的拣货明细 (首次读取时加载)
        /// </summary>
        public List<inv_transfer_pick_detail> ProcessData => processData ??= repo.GetByQuery<inv_transfer_pick_detail>(p => p.TRANSFER_ID == order.TRANSFER_ID);

        /// <summary>
        /// Backing field for AllProcess; both Init overloads null it so it reloads for the next
        /// order.
        /// </summary>
        private List<inv_transfer_status> allProcess;

        /// <summary>
        /// 当前库存转移单的流程状态 (首次读取时加载)
        /// </summary>
        public List<inv_transfer_status> AllProcess => allProcess ??= repo.GetByQuery<inv_transfer_status>(s => s.ORDER_ID == order.TRANSFER_ID);

        /// <summary>
        /// Assigning null here makes Options fall back to defaults, and it also lets
        /// UpdateOrderCancelAllocate update the order.
        /// </summary>
        public void SetOptions(InvTransferServiceOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// 批量处理时由调用方提供的数据 (the order's related data and caches already loaded).
        /// </summary>
        public void SetReleaseData(CacheInvTransferRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        public void SetIsLoadData(bool isLoadData)
        {
            this.IsLoadData = isLoadData;
        }

        public void SetCacheLocation(SCM.WMS7.Service.Common.Cache.CacheLocationData locData)
        {
            this.locData = locData;
        }

        public void SetOwnerInfo(SCM.WMS7.Service.Common.CacheOwnerInfo ownerInfo)
        {
            this.ownerInfo = ownerInfo;
        }

        public void SetCacheLotAttribute(SCM.WMS7.Service.Common.Cache.CacheLotData lotData)
        {
            this.lotData = lotData;
        }

        public void SetCacheKeyLotAttribute(SCM.WMS7.Service.Common.Cache.CacheKeyLotData keyLotInfo)
        {
            this._keyLotInfo = keyLotInfo;
        }

        public void SetSkuLotAttribute(List<lot_attribute> skuLotAttributes)
        {
            this._skuLotAttributes = skuLotAttributes;
        }

        public void SetSkuKeyLotAttribute(List<lot_key_attribute> skuKeyLotAttributes)
        {
            this._skuKeyLotAttributes = skuKeyLotAttributes;
        }

        /// <summary>
        /// The quantity allocated or confirmed by all Allocate()/Confirm() calls of this instance.
        /// </summary>
        public decimal GetProcessQty()
        {
            return this._totalProcessQty;
        }

        /// <summary>
        /// 只处理指定的明细, each with the quantity to allocate.
        /// </summary>
        public void SetDetails(Dictionary<inv_transfer_detail, decimal> assignDetails)
        {
            // Both fields change together: Details then returns exactly the dictionary's keys and
            // never queries the repository.
            this.assignDetails = assignDetails;
            this.details = assignDetails.Keys.ToList();
        }

        /// <summary>
        /// 以已载入的库存转移单为当前单据; its lines and picks load again on next use.
        /// </summary>
        public void Init(inv_transfer order)
        {
            // The lazy lists are cleared so they reload for the new order; assignPickDetails,
            // assignDetails, options and _totalProcessQty are not cleared and carry over.
            this.order = order;
            isCreate = false;
            details = null;
            processData = null;
            toLocIds = null;
            allProcess = null;
        }

        /// <summary>
        /// 只处理指定的明细
        /// </summary>
        public void SetDetails(IEnumerable<inv_transfer_detail> details)
        {
            // Unlike the dictionary overload, this one leaves assignDetails as it was.
            this.details = details.ToList();
        }

        /// <summary>
        /// 只处理指定的拣货明细
        /// </summary>
        public void SetProcessData(List<inv_transfer_pick_detail> processData)
        {
            this.processData = processData;
        }

        /// <summary>
        /// 指定拣货明细及其数量 (cancel/confirm only these)
        /// </summary>
        public void SetAssignPickDetails(Dictionary<inv_transfer_pick_detail, decimal> assignPickDetails)
        {
            this.assignPickDetails = assignPickDetails;
        }

        /// <summary>
        /// 载入库存转移单; its lines and picks load again on next use
        /// </summary>
        public void Init(string transferId)
        {
            // An id with no matching row throws a BusinessException and leaves the previous order
            // and caches in place.
            order = repo.GetByID<inv_transfer>(transferId);
            if (order == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在"), C.R("TRANSFER_ID"), transferId));
            }
            isCreate = false;
            details = null;
            processData = null;
            toLocIds = null;
            allProcess = null;
        }

        #region 取消分配

        /// <summary>
        /// 取消分配
        /// </summary>
        public void CancelAllocate()
        {
            // Allocated is the flow step being undone; CheckFlow receives it with true.
            int status = InvTransferStatus.Allocated;
            //1.基础检查
            CheckExist();
            CheckFlow(status, true);
            //1.1检查单据状态是否允许操作
            CheckStatusCanConfirm();
            //1.2检查是否存在可用的单据信息和明细可以操作
            CheckHasConfirmProcessData();
            // Without an assignment, the candidates are this order's picks whose
            // TRANSFER_STATUS_SC equals 10.
            List<inv_transfer_pick_detail> picks = assignPickDetails != null && assignPickDetails.Any() ?
                assignPickDetails.Keys.ToList() :
                ProcessData.Where(q =>
                            q.TRANSFER_ID == this.Order.TRANSFER_ID
                            && q.TRANSFER_STATUS_SC == 10).ToList();
            // With no picks the method returns before Commit, so nothing is written and no message
            // is sent.
            if (picks.IsEmpty())
            {
                return;
            }
            // The allocated quantity of each line drops by the total cancelled for that line; for
            // example, picks of 5 and 3 on one line lower it by 8 without an assignment, or by 2
            // when the assignment gives one of them 2.
            foreach (var group in picks.GroupBy(x => x.LINE_ID).ToDictionary(k => k.Key, v => v.ToList()))
            {
                inv_transfer_detail detail = this.Details.FirstOrDefault(x => x.LINE_ID == group.Key);
                detail.TRANSFER_ALLOCATED_QTY = detail.TRANSFER_ALLOCATED_QTY - (assignPickDetails is null || !assignPickDetails.Any()
                    ? group.Value.Sum(x => x.TRANSFER_QTY)
                    : assignPickDetails.Where(p => group.Value.Contains(p.Key)).Sum(s => s.Value));
                // The line status is recomputed from the reduced allocated quantity.
                detail.TRANSFER_STATUS_SC = GetDetailStatus(detail);
                FillService.AutoFillModelData(detail);
            }
            // The lot cache is filled from the picks only when it is empty, which keeps a cache
            // already supplied through SetCacheLotAttribute.
            if (lotData == null || lotData.GetAllLots().IsEmpty())
            {
                lotData.Init(picks.Select(s => s.LOT).ToList());
            }
            foreach (var pick in picks)
            {
                // Registering the pick's lot selects it, so GetInvLot returns the inventory lot
                // for this pick.
                lotData.Register(pick.LOT);
                var invLot = lotData.GetInvLot();
                // Assigned quantity wins; otherwise the whole pick, with a null quantity treated
                // as 0.
                decimal qty = assignPickDetails != null && assignPickDetails.Any()
                    ? assignPickDetails[pick] : (pick.TRANSFER_QTY ?? 0);
                // ischeckinv is "N" here, while Confirm passes "Y"; the SQL runs through
                // unitofWork.ExecuteSql, so it belongs to the same unit of work as the entity
                // changes.
                InvTransRecord.ExecuteSpInventory(_unitofWork: null, obj: pick,
                    objtype: "inv_transfer_pick_detail", ischeckinv: "N", operationtype: InvOperationType.TransferAllocate,
                    pqty: CommonMethod.GetDecReduce(new decimal?(0), new decimal?(qty)),
                    spinventory: null, isIgnoreId: false,
                    updateSql: unitofWork.ExecuteSql,
                    invLot: invLot);
                // When only part of a pick is cancelled, a new pick in status New is inserted for
                // the rest, because the original is deleted below together with the fully
                // cancelled ones.
                if (qty < (pick.TRANSFER_QTY ?? 0))
                {
                    var newPick = this.Split(pick, CommonMethod.GetDecReduce(pick.TRANSFER_QTY, qty));
                    unitofWork.Insert(newPick);
                }
            }
            // All picks are deleted, including those only partly cancelled, whose remainder
            // survives only in the inserted copies.
            unitofWork.Delete(picks);
            UpdateOrderCancelAllocate();
            // The message carries the order as it stands after the status update.
            InvTransferEditDTO editDto = new InvTransferEditDTO();
            editDto.Extend(this.Order);
            this.SendMessage(editDto, "库存转移取消分配");
            // One commit covers the line updates, inventory SQL, inserts, deletes and order
            // update.
            unitofWork.Commit();
        }
        /// <summary>
        /// 将一个明细拆成2个的方法
        /// </summary>
        /// <param name="pick"></param>
        /// <param name="spitQty"></param>
        /// <returns></returns>
        private inv_transfer_pick_detail Split(inv_transfer_pick_detail pick, decimal spitQty)
        {
            // Mapping through the query DTO and back yields a detached copy, so changing it does
            // not touch the source pick.
            var queryModel = new InvTransferPickDetailQueryDTO();
            WmsAutoMapper.Mapper.Map(pick, queryModel);
            var model = new inv_transfer_pick_detail();
            WmsAutoMapper.Mapper.Map(queryModel, model);
            // A fresh GUID makes the copy a separate row; its status is reset to New and its
            // quantity set to the split amount.
            model.GUID = Guid.NewGuid().ToString("N");
            model.CREATED_DATE = model.UPDATED_DATE;
            model.TRANSFER_STATUS_SC = CommonStatus.New;
            model.TRANSFER_QTY = spitQty;
            this.AutoFillModelData(model);
            return model;
        }

        /// <summary>
        /// 取消分配修改单据
        /// </summary>
        public void UpdateOrderCancelAllocate()
        {
            // Only an explicitly set options object with IsUpdateOrder false skips the update; the
            // field is read here, not Options, so with no options set the order is updated.
            if (options != null && !options.IsUpdateOrder)
            {
                return;
            }
            // Order status is recomputed from GetOrderStatus, then the Allocated process step is
            // updated and the cancellation is logged.
            order.TRANSFER_STATUS_SC = GetOrderStatus();
            UpdateProcessStatus(InvTransferStatus.Allocated, true);
            Operation(OperationLog.Operation.CancelAllocation);
        }
        #endregion

        /// <summary>
        /// Returns at once if the lot cache already holds lots, as happens when a batch caller
        /// supplied it.
        /// </summary>
        void BuildCacheLotAttribute(List<inv_transfer_pick_detail> picks)
        {
            if (this.lotData.GetAllLots() != null && this.lotData.GetAllLots().Any())
            {
                return;
            }
            //初始化批属性信息
            var lots = picks.Select(s => s.LOT).ToList();
            // Target lots that are already set are loaded too, and duplicates are removed before
            // Init.
            lots.AddRange(picks.Where(n => !string.IsNullOrEmpty(n.TO_LOT)).Select(s => s.TO_LOT).ToList());
            this.lotData.Init(lots.Distinct().ToList());
        }
        /// <summary>
        /// 确认
        /// </summary>
        public void Confirm()
        {
            //1.基础检查
            CheckExist();
            //1.1检查单据状态是否允许操作
            CheckStatusCanConfirm();
            //1.2检查是否存在可用的单据信息和明细可以操作
            CheckHasConfirmProcessData();
            // Target locations are checked for the Confirmed step before any pick is changed.
            CheckToLocValid(InvTransferStatus.Confirmed);
            BuildCacheLotAttribute(this.processData);
            // Unlike CancelAllocate, the fallback takes every pick of ProcessData with no status
            // filter.
            var groupByLineId = assignPickDetails != null && assignPickDetails.Any() ?
                assignPickDetails.Keys.ToList().GroupBy(n => n.LINE_ID).ToDictionary(k => k.Key, v => v.ToList()) :
                this.ProcessData.GroupBy(n => n.LINE_ID).ToDictionary(k => k.Key, v => v.ToList());
            decimal[] lineIds = groupByLineId.Keys.ToArray();
            // Only lines that have at least one pick to confirm are visited.
            List<inv_transfer_detail> details = this.Details.Where(q => lineIds.Contains(q.LINE_ID)).ToList();
            // confirmedQty totals the whole order, while totalConfirmedQty below totals one line.
            decimal confirmedQty = 0;
            foreach (var detail in details)
            {
                var processingData = groupByLineId[detail.LINE_ID];
                decimal? totalConfirmedQty = 0;
                foreach (var item in processingData)
                {
                    item.TRANSFER_STATUS_SC = InvTransferStatus.Confirmed;
                    // The target lot is worked out per pick from its line, and its key lot and lot
                    // are stored on the pick before inventory is posted.
                    var toLot = GenerateToLotAttribute(detail, item);
                    item.TO_KEY_LOT = toLot.KEY_LOT;
                    item.TO_LOT = toLot.LOT;
                    lotData.Register(item.LOT);
                    var invLot = lotData.GetInvLot();

                    decimal qty = 0;
                    // When assignPickDetails is non-empty the picks come from its keys, so the
                    // lookup hits; otherwise the pick's full quantity is used, with null as 0.
                    if (assignPickDetails != null && assignPickDetails.Any() && assignPickDetails.ContainsKey(item)) 
                    {
                        qty = assignPickDetails[item];
                    }
                    else
                    {
                        qty = item.TRANSFER_QTY.GetValueOrDefault();
                    }
                    InvTransRecord.ExecuteSpInventory(_unitofWork: null, obj: item,
                        objtype: "inv_transfer_pick_detail", ischeckinv: "Y", operationtype: InvOperationType.TransferConfirm,
                        pqty: (CommonMethod.GetDecValue(qty)),
                        spinventory: null, isIgnoreId: false,
                        updateSql: unitofWork.ExecuteSql,
                        invLot: invLot);
                    // SaveTransferInvTrans fills this list, and its rows are inserted into the
                    // same unit of work.
                    var invTrans = new List<inv_trans>();
                    this.InvTransRecord.SaveTransferInvTrans(unity, null, item, toLot, qty, invTrans, order);
                    unitofWork.Insert(invTrans);
                    confirmedQty += qty;
                    totalConfirmedQty += qty;
                    // A partial confirmation leaves the rest as a new pick in status New. Unlike
                    // cancellation, the confirmed original is kept, reduced to the confirmed quantity.
                    if (qty < (item.TRANSFER_QTY ?? 0))
                    {
                        // The remainder must be computed before TRANSFER_QTY is overwritten: a
                        // pick of 10 confirmed for 4 leaves a new pick of 6, and the original
                        // becomes 4.
                        var newTransfer = Split(item, CommonMethod.GetDecReduce(item.TRANSFER_QTY, qty));
                        unitofWork.Insert(newTransfer);
                        item.TRANSFER_QTY = qty;
                    }
                    //转移单确认的消息发送
                    invFunction.SendInvTransferConfirmMessage(item, unity, false);
                }
                //确认单据明细
                UpdateDetailConfirm(detail, totalConfirmedQty.Value);
            }
            //确认单据
            UpdateOrderConfirm(confirmedQty);
            //保存确认消息记录
            SaveConfirmMessage();
            // Line, order, inventory and message-record changes are all committed together here.
            unitofWork.Commit();
            this._totalProcessQty += confirmedQty;
        }
        /// <summary>
        /// 验证关闭信息是否不允许为空
        /// </summary>
        /// <param name="closeOrderInfo">关闭单据原因</param>
        public void CheckCloseInfoIsRequired(CloseOrderInfo closeOrderInfo)
        {
            // The close setting for the stock transfer module decides which of reason and remark
            // are required.
            var setting = CommonMethod.GetCloseOrderSetting(SCM.WMS7.DTO.Enum.SysModule.Module.StockTransfers, unity);
            if (setting.IsRequireReason)
            {
                // A null closeOrderInfo counts as empty; the reason is checked first, so when both
                // are missing only the reason error is raised.
                if (string.IsNullOrEmpty(closeOrderInfo?.CloseReason))
                {
                    throw new BusinessException(C.R("关闭原因不能为空,请检查!"));
                }
            }
            if (setting.IsRequireRemark)
            {
                if (string.IsNullOrEmpty(closeOrderInfo?.CloseRemark))
                {
                    throw new BusinessException(C.R("CheckRemarkCanEmpty_Check"));
                }
            }
        }
        /// <summary>
        /// Close does not call CheckCloseInfoIsRequired itself, so callers that need the reason or
        /// remark enforced must call it first.
        /// </summary>
        public void Close(CloseOrderInfo closeOrderInfo = null)
        {
            CheckExist();
            CheckStatusCanClose();
            // Each line is checked before it is marked Closed; if one fails, the statuses already
            // set are not committed because Commit comes last.
            foreach (var item in Details)
            {
                CheckDetailIsCanClose(item);
                item.TRANSFER_STATUS_SC = InvTransferStatus.Closed;
            }
            // Every pick is closed whatever its current status.
            foreach (var item in ProcessData)
            {
                item.TRANSFER_STATUS_SC = InvTransferStatus.Closed;
            }
            // With no closeOrderInfo, both remark and reason are overwritten with null.
            order.TR_REMARK = closeOrderInfo?.CloseRemark;
            order.ORDER_CLOSE_REASON = closeOrderInfo?.CloseReason;
            order.TRANSFER_STATUS_SC = InvTransferStatus.Closed;
            UpdateOrderProcess(InvTransferStatus.Closed, true);
            Operation(OperationLog.Operation.Close);
            unitofWork.Commit();
        }
        /// <summary>
        /// 删除转移单明细
        /// </summary>
        /// <param name="lineIds">订单明细行号集合</param>
        public void DeleteDetails(List<decimal> lineIds)
        {
            this.CheckExist();
            // details is replaced with the requested lines, so Details returns only them for the
            // rest of this instance's use.
            this.details = this.GetDetails(lineIds);
            this.CheckDetailExist();
            this.CheckDetailStatusIsNew();
            this.unitofWork.Delete(this.details);
            // After Init isCreate is false, so the order total drops by the deleted lines; for
            // example, 100 less lines of 20 and 30 gives 50.
            this.UpdateOrderQty();
            this.Operation(OperationLog.Operation.Delete);
            this.unitofWork.Commit();
        }
        List<inv_transfer_detail> GetDetails(List<decimal> lineIds)
        {
            // Lines come from the related-data cache, not from a repository query.
            return this.cacheInvTransferRelatedData.GetDetails(g => lineIds.Contains(g.LINE_ID));
        }

        void UpdateOrderQty()
        {
            if (isCreate)
            {
                // Sum skips null line quantities.
                order.TOTAL_TRANSFER_QTY = order.TOTAL_TRANSFER_QTY + details.Sum(s => s.TRANSFER_QTY);
            }
            else
            {
                order.TOTAL_TRANSFER_QTY = order.TOTAL_TRANSFER_QTY - details.Sum(s => s.TRANSFER_QTY);
            }
        }

        /// <summary>
        /// Each log entry is keyed by the current order's TRANSFER_ID under the TRANSFER module.
        /// </summary>
        public void Operation(Operation operation)
        {
            this.operationLogProcessor.Log(new OperationInfo()
            {
                BussnessId = this.order.TRANSFER_ID,
                OperationModule = OperationModule.TRANSFER,
                Operation = operation
            });
        }

        /// <summary>
        /// Returns null when the owner has no active "Transfer" setting for the order's type;
        /// otherwise ReturnSettngFilter picks one from the matches.
        /// </summary>
        private owner_inv_setting GetOwnerInvSetting()
        {
            owner_inv_setting ownerSetting = null;
            List<owner_inv_setting> ownerInvSetting = this.repo.GetByQuery<owner_inv_setting>(d => d.OWNER_ID == this.order.SKU_OWNER_ID
            && d.BUSINESS_TYPE_SC.Equals("Transfer")
            && d.ORDER_TYPE_SC == this.order.TRANSFER_TYPE_SC
            && d.IS_ACTIVE.Equals("Y"), true, false);
            if (ownerInvSetting != null && ownerInvSetting.Count > 0)
            {
                ownerSetting = this.invCommonMethod.ReturnSettngFilter(unity, this.order, ownerInvSetting);
            }
            return ownerSetting;
        }
    }
}
