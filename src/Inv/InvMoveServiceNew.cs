/*
 * Runs an inventory move order through its life. It creates the header with a number and one
 * status row per step, adds lines, and allocates stock into pick rows. It then confirms those
 * picks, and can also cancel the allocation, close, delete or repair the order from its picks. The
 * instance holds state: Init or Create loads the order, and the lines, step rows, serial lines and
 * picks are read lazily and cached until Reset clears them. Allocation and confirmation post stock
 * per pick through InvTransRecord, then recompute line quantities and statuses, the order status
 * and the step rows. Helpers build move DTOs from inventory rows, replenishments, shipping picks
 * or LPNs, and check serial numbers against stock with a per-instance ledger.
 */
using FluentFTP.Helpers;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ProxyApiEx;
using Quantum.FrameWorkCore.WebUI;
using QTStockMove.ServiceImpl.NetCore;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.TMS5;
using SCM.WMS7.DTO.Edit.TMS7;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cloud;
using SCM.WMS7.Service.Cloud.WCSService.OutboundService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Complex.Inv;
using SCM.WMS7.Service.Complex.SCMApiProxy;
using SCM.WMS7.Service.DynamicConditions;
using SCM.WMS7.Service.Log.Api.Events;
using SCM.WMS7.Service.Log.Api.Events.EventData;
using SCM.WMS7.Service.Log.Api.Events.EventLog;
using SCM.WMS7.Service.Mobile.Complex;
using SCM.WMS7.Service.Order.Complex;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.OutService.Complex;
using SCM.WMS7.Service.OutService.Complex.OperationEvent.Impl;
using SCM.WMS7.Service.QueryExt;
using SCM.WMS7.Service.Quota.Complex;
using SCM.WMS7.Service.SubpackageOrder.Complex;
using SCM.WMS7.Service.VAS.Complex;
using SCM.WMS7.Service.WhPermission.Complex;
using SCM.WMS7.Service.WorkOrder.Complex;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Text;
using SCM.WMS7.Service.Common.Device;
using System.Reflection;
using SCM.WMS7.Service.Complex.Serialwork;
using SCM.WMS7.Service.Complex.LpnService;
using SCM.WMS7.Service.Log.Api;
using SCM.WMS7.DTO.Query.ControlEngine;
using SCM.WMS7.Service.Complex.Control;
using SCM.WMS7.DTO.Edit.Station;
using System.Transactions;
using C = Quantum.FrameWorkCore.WebUI.C;
using SCM.WMS7.Service.Common.GrayBoxMode.Loc;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.Processor.Inv;
using SCM.WMS7.Service.Common.Processor.Serial;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvMoveServiceNew : IInvMoveConfirmService
    {
        /// <summary>
        /// Work context every collaborator is resolved from; it also supplies the warehouse id
        /// stamped on rows by AutoFillModelData and GenerateStatus.
        /// </summary>
        protected IWmsWorkContext unity;

        protected WMSCrudRepository repo;

        /// <summary>
        /// Id passed to Init; it is read only by the error message in CheckDetailExist.
        /// </summary>
        private string invMoveId;

        /// <summary>
        /// 单据
        /// </summary>
        protected inv_move order;

        /// <summary>
        /// 工作单
        /// </summary>
        protected UnitOfWork<scmwmsContext> unitofWork;

        /// <summary>
        /// Inserts, deletes and batch updates go through this wrapper, and the writing steps end
        /// with its Commit; MoveConfirm brackets its inner steps with ProhibitCommit and
        /// ResetCommit on it.
        /// </summary>
        protected UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>
        /// Owner and SKU cache; CreateDetails registers the SKU ids with AddSkus before
        /// CheckSkuExists and SetDefault read them one by one.
        /// </summary>
        protected CacheOwnerInfo ownerInfo;

        /// <summary>
        /// 是否是新增状态
        /// </summary>
        private bool isCreate;

        /// <summary>
        /// 库存
        /// </summary>
        private List<vinventory> invs;

        /// <summary>
        /// 所有状态
        /// </summary>
        private List<inv_move_status> detailStatus;

        /// <summary>
        /// 所有明细
        /// </summary>
        private List<inv_move_detail> details;

        /// <summary>
        /// 所有序列号明细
        /// </summary>
        private List<inv_move_serial_detail> serialDetails;

        /// <summary>
        /// Caller options read throughout; a null value means defaults: UDF data saved, move status
        /// checked, change detection switched off in Confirm, no rotation sort and no gray-box
        /// mapping of pick targets.
        /// </summary>
        private InvMoveOptions options;

        /// <summary>
        /// True from the constructor; together with isCreate being false it lets Allocate, Confirm
        /// and UpdateStatus send changed lines, picks, the order and step rows through repo.Update.
        /// </summary>
        private bool isAutoCommit;

        /// <summary>
        /// Shared by Picks, PickDetails, SetProcessData, Confirm and CancelAllocate: when set,
        /// those steps work on exactly these rows instead of querying the order's New picks; Reset
        /// sets it back to null.
        /// </summary>
        private List<inv_move_pick_detail> picks;

        /// <summary>
        /// Applied inside GetDetails, so it narrows the cached Details; it has to be set before
        /// Details is first read, because the cache is not rebuilt until Reset.
        /// </summary>
        private Expression<Func<inv_move_detail, bool>> detailFilter;

        /// <summary>
        /// Applied inside GetSerialDetails; the serial cache is filled once, so set it before
        /// SerialDetails is first read.
        /// </summary>
        private Expression<Func<inv_move_serial_detail, bool>> serialDetailFilter;

        /// <summary>
        /// Applied inside GetPickDetails, and so to PickDetails when that property loads the picks
        /// itself.
        /// </summary>
        private Expression<Func<inv_move_pick_detail, bool>> pickFilter;

        /// <summary>
        /// Status code table (MOVE_STATUS) used only to turn status numbers into names for the
        /// messages of CheckOrderStatus and CheckOrderDetailStatus.
        /// </summary>
        private readonly SysCodeSetting _sysCode;

        /// <summary>
        /// Sends the per-pick move confirm message inside Confirm.
        /// </summary>
        private InvFunction _invfunction;
        public inv_move Order
        {
            get
            {
                return order;
            }
        }

        /// <summary>
        /// Loaded on first read: preloaded related data wins when it was set, otherwise GetDetails
        /// reads the order's lines with detailFilter. Assigning null, as Reset does, makes the next
        /// read load again; SetDetails can inject a list instead.
        /// </summary>
        public List<inv_move_detail> Details //很抱歉，为了Api需要public
        {
            get
            {
                if (details == null)
                {
                    if (this.relatedData != null)
                    {
                        details = this.relatedData.GetDetails();
                    }
                }
                if (details == null)
                {
                    details = GetDetails(order.MOVE_ID);
                }
                return details;
            }
            private set
            {
                details = value;
            }
        }

        /// <summary>
        /// Loaded once with serialDetailFilter and not cleared by Reset, so it keeps the serial
        /// lines of the first order this instance read.
        /// </summary>
        public List<inv_move_serial_detail> SerialDetails
        {
            get
            {
                if (serialDetails == null)
                {
                    serialDetails = GetSerialDetails(order.MOVE_ID);
                }
                return serialDetails;
            }
        }

        /// <summary>
        /// 已创建的库存移动单明细
        /// </summary>
        protected List<inv_move_detail> newDetails;

        /// <summary>
        /// Lines added by the last CreateDetails call.
        /// </summary>
        public List<inv_move_detail> InsertDetails
        {
            get { return this.newDetails; }
            private set { this.newDetails = value; }
        }

        /// <summary>
        /// One inv_move_status row per step, read lazily by order id; Create replaces it with
        /// freshly generated rows and Reset clears it.
        /// </summary>
        public List<inv_move_status> Process
        {
            get
            {
                if (detailStatus == null)
                {
                    detailStatus = GetInvMoveStatus(order.MOVE_ID);
                }
                return detailStatus;
            }
            private set
            {
                detailStatus = value;
            }
        }

        /// <summary>
        /// Per-pick quantity set with SetProcessData(Dictionary). When present, UpdateInventory,
        /// CreateInvTrans and Confirm use these amounts instead of each pick's MOVE_QTY, so every
        /// pick they process must be one of its keys.
        /// </summary>
        private Dictionary<inv_move_pick_detail, decimal> pickDatas;

        /// <summary>
        /// Target key applied to the picks by UpdateDestinationInfo during Confirm; while it is
        /// null the picks keep their own targets.
        /// </summary>
        private InvKeyDTO toInvKey;

        /// <summary>
        /// Preloaded order and lines; when set, GetOrder and the Details getter read from it rather
        /// than from the repository.
        /// </summary>
        private CacheInvMoveRelatedData relatedData;

        /// <summary>
        /// Highest line id so far; CreateDetails seeds it from the database for an order not
        /// created here, and GenerateLineId raises it by one per new line.
        /// </summary>
        public decimal MaxLineId { get; private set; }

        public List<inv_move_pick_detail> Picks
        {
            get
            {
                return picks;
            }
            protected set
            {
                picks = value;
            }
        }

        public List<vinventory> Invs
        {
            get
            {
                return invs;
            }
        }

        private List<inv_move_detail> insertDetails;

        private IOperationLogProcessor operationLog;

        /// <summary>
        /// Per SKU, the quantity already put on picks by this instance's Allocate runs, keyed by
        /// the LOT/LOC/LPN/CASE key. Nothing clears it, so it also counts in later Allocate calls
        /// on the same instance.
        /// </summary>
        private Dictionary<string, Dictionary<string, decimal>> skuAllocatedInvs;

        /// <summary>
        /// The skuAllocatedInvs entry for the SKU of the line being allocated; Allocate sets it per
        /// line and clears it after the loop, and FilterAllocatedInvs reads it.
        /// </summary>
        private Dictionary<string, decimal> invKeyQtyDatas;

        /// <summary>
        /// Each detail DTO built by GenerateDetailByInvs mapped to the inventory row it stands for;
        /// it grows across calls, and UnionDetailByInv groups by it.
        /// </summary>
        private Dictionary<InvMoveDetailDTO, vinventory> detailInvRelations;

        /// <summary>
        /// Remaining available quantity per inventory row after GenerateDetailByInvs splits and
        /// CheckSerialNoQtyMatchInvQty have taken from it; rows not in it still count with their
        /// full AVAILABLE_QTY.
        /// </summary>
        private Dictionary<vinventory, decimal> usedInvs;

        /// <summary>
        /// Creates only the header: owner and device-task checks, defaults, the given MOVE_ID or a
        /// new number, status New with zero totals, mapping into a new entity and the step rows.
        /// isCreate stays true for the rest of this instance's life, so later Allocate and Confirm
        /// skip repo.Update and CreateDetails numbers lines from MaxLineId without reading the
        /// database.
        /// </summary>
        public virtual string Create(InvMoveEditDTO dto)
        {
            this.isCreate = true;
            CheckRequired(dto);//必填检查
            CheckOwnerExists(dto.OWNER_ID);
            CheckGenerateDeviceTask(dto);

            SetDefault(dto);

            // An id the caller supplies is kept; only an empty one draws the next INV_MOVE number
            // for the warehouse.
            dto.MOVE_ID = string.IsNullOrEmpty(dto.MOVE_ID) ? GeneratedId() : dto.MOVE_ID;
            dto.MOVE_STATUS_SC = InvMoveStatus.New;
            dto.TOTAL_MOVE_QTY = 0;
            dto.TOTAL_CONFIRM_QTY = 0;
            order = new inv_move();
            WmsAutoMapper.Mapper.Map(dto, order);
            // Process is set here before UpdateStatus looks up its step row; an empty Process
            // would otherwise be read from the database for an order not yet saved.
            this.Process = GenerateStatus(dto);

            // Stamps the New step as begun and finished by the current user, since isComplted is
            // true and isForward false.
            UpdateStatus(InvAdjStatus.New, true, false);
            this.AutoFillModelData(this.order);

            // With no options at all the UDF values are still saved; only options with IsSaveUdf
            // false skip them.
            if (options == null || options.IsSaveUdf)
            {
                SaveUdfData(dto);
            }
            Operation(OperationLog.Operation.New);
            unitofWorkWrap.Insert(this.order);
            unitofWorkWrap.Insert(Process);
            unitofWorkWrap.Commit();

            return dto.MOVE_ID;
        }
        /// <summary>
        /// A device task cannot be requested for a replenishment move; the flag is compared with
        /// the literal Y.
        /// </summary>
        private void CheckGenerateDeviceTask(InvMoveEditDTO dto)
        {
            if (dto.IS_GENERATE_DEVICE_TASK == "Y" && dto.MOVE_TYPE_SC == InvMoveType.Replenishment)
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00001"));
            }
        }

        /// <summary>
        /// Adds one line's weights, volume and quantity to the header totals, or subtracts them
        /// when isCancel is set: a total move quantity of 30 and a removed line of 10 leave 20.
        /// </summary>
        private void UpdateOrderInfo(inv_move_detail detail, bool isCancel = false)
        {
            int sign = isCancel ? -1 : 1;
            this.order.TOTAL_GROSS_WGT = this.order.TOTAL_GROSS_WGT + detail.TOTAL_GROSS_WGT * sign;
            this.order.TOTAL_NET_WGT = this.order.TOTAL_NET_WGT + detail.TOTAL_NET_WGT * sign;
            this.order.TOTAL_VOLUME = this.order.TOTAL_VOLUME + detail.TOTAL_VOLUME * sign;
            this.order.TOTAL_MOVE_QTY = this.order.TOTAL_MOVE_QTY + detail.MOVE_QTY * sign;
        }

        private Dictionary<string, Dictionary<string, decimal>> SkuAllocatedInvs
        {
            get
            {
                if (skuAllocatedInvs == null)
                {
                    skuAllocatedInvs = new Dictionary<string, Dictionary<string, decimal>>();
                }
                return skuAllocatedInvs;
            }
        }

        /// <summary>
        /// Adds a line's new picks to the running totals of its SKU, grouped by the
        /// LOT/LOC/LPN/CASE key: two picks of 3 and 2 on one key add 5 to that key.
        /// FilterAllocatedInvs later takes these totals off fresh rows of the same SKU, so a second
        /// line does not take the same stock again.
        /// </summary>
        private void RecordAlreadyAllocateInvs(string skuId, List<inv_move_pick_detail> pickDetails)
        {
            if (!SkuAllocatedInvs.ContainsKey(skuId))
            {
                SkuAllocatedInvs.Add(skuId, new Dictionary<string, decimal>());
            }
            var dicInvQty = SkuAllocatedInvs[skuId];
            foreach (var item in pickDetails.GroupBy(n => CommonMethod.GenerateUniqueKey(n.LOT, n.LOC, n.LPN_ID, n.CASE_ID)))
            {
                if (!dicInvQty.ContainsKey(item.Key))
                {
                    dicInvQty.Add(item.Key, 0);
                }
                dicInvQty[item.Key] += item.Sum(n => n.MOVE_QTY).GetValueOrDefault();
            }
        }

        /// <summary>
        /// Works on a copy of the SKU's totals so the recorded amounts stay intact, and lowers
        /// AVAILABLE_QTY of the given rows in place. Example: 5 already taken on key K and two rows
        /// for K with 3 and 4 available: the first drops to 0 and is removed, the second drops to
        /// 2. With no totals for the SKU the list is left as it is.
        /// </summary>
        private void FilterAllocatedInvs(List<vinventory> invs)
        {
            if (this.invKeyQtyDatas != null)
            {
                var dicInvQty = this.invKeyQtyDatas.ToDictionary(n => n.Key, n => n.Value);
                var delInvs = new List<vinventory>();
                foreach (var item in invs)
                {
                    var keyName = CommonMethod.GenerateUniqueKey(item.LOT, item.LOC, item.LPN_ID, item.CASE_ID);
                    if (dicInvQty.ContainsKey(keyName))
                    {
                        // Never takes more than the row holds, so a remainder carries on to the
                        // next row with the same key.
                        var useQty = Math.Min(dicInvQty[keyName], item.AVAILABLE_QTY ?? 0);
                        item.AVAILABLE_QTY = item.AVAILABLE_QTY - useQty;
                        dicInvQty[keyName] -= useQty;
                        if (dicInvQty[keyName] == 0)
                        {
                            dicInvQty.Remove(keyName);
                        }
                        if (item.AVAILABLE_QTY.GetValueOrDefault() == 0)
                        {
                            delInvs.Add(item);
                        }
                    }
                }
                // Rows used up completely are dropped; left in, they would give zero-quantity
                // picks in GeneratePicks.
                invs.RemoveAll(delInvs);

            }
        }
        /// <summary>
        /// 修改库存
        /// step可取值 20 10
        /// 修改库存公用方法（需要过账）
        /// </summary>
        /// <param name="invTransRecord">库存事务类</param>
        /// <param name="picks">创建的拣货信息</param>
        /// <param name="step"></param>
        /// <param name="inventoryExecuteType"></param>
        protected virtual void UpdateInventory(InvTransRecord invTransRecord, List<inv_move_pick_detail> picks, int step, InventoryExecuteType inventoryExecuteType = InventoryExecuteType.PreDistribution)
        {
            // Only the Allocated step posts as MoveAllocate without post-save; any other step,
            // which is Confirmed in this class, posts as MoveConfirm with post-save Y.
            string strFunctionType = (step == InvMoveStatus.Allocated) ? InvOperationType.MoveAllocate : InvOperationType.MoveConfirm;
            string postSave = strFunctionType == InvOperationType.MoveConfirm ? "Y" : "N";
            foreach (var pick in picks)
            {
                // Each pick is posted with its pickDatas amount when a quantity map was set, else
                // with its full MOVE_QTY; the wrapper's ExecuteSql and the wrapper itself are
                // passed along with the unit of work.
                invTransRecord.ExecuteSpInventory(unitofWork, pick, "inv_move_pick_detail", postSave, strFunctionType, CommonMethod.GetDecValue(pickDatas != null ? pickDatas[pick] : pick.MOVE_QTY),
                    null, true,this.unitofWorkWrap.ExecuteSql,inventoryExecuteType:inventoryExecuteType,newUnitofWork:this.unitofWorkWrap);
            }
        }

        /// <summary>
        /// 创建交易数据
        /// </summary>
        /// <param name="invTransRecord"></param>
        /// <param name="picks"></param>
        /// <param name="step"></param>
        protected virtual void CreateInvTrans(InvTransRecord invTransRecord, List<inv_move_pick_detail> picks, int step)
        {
            // Writes one move transaction per pick with the same quantity rule as UpdateInventory;
            // Confirm calls it right after posting the stock of each line's picks.
            foreach (var pick in picks)
            {
                invTransRecord.SaveMoveInvTrans(this.unity, this.unitofWork, pick, pickDatas != null ? pickDatas[pick] : pick.MOVE_QTY.GetValueOrDefault(), unitofWorkWrap);
            }
        }

        /// <summary>
        /// 创建分配或确认明细
        /// </summary>
        /// <param name="invs"></param>
        /// <param name="invTransRecord"></param>
        /// <param name="invcommonMethod"></param>
        /// <param name="detail"></param>
        protected virtual List<inv_move_pick_detail> GeneratePicks(List<vinventory> invs, InvTransRecord invTransRecord, InvCommonMethod invcommonMethod, inv_move_detail detail)
        {
            // Builds one line's picks from stock: a search model is formed from the line,
            // candidate rows are read from the database or filtered from the preset rows, and
            // picks are filled greedily until the line's open quantity is covered. Open quantity
            // is what remains after allocated and confirmed quantity: open 10 and rows of 6 and 8
            // give picks of 6 and 4. Short stock gives picks below the open quantity without an
            // error; only no candidate row at all throws.
            var picks = new List<inv_move_pick_detail>();
            decimal qty = CommonMethod.GetDecReduce(detail.MOVE_QTY, detail.MOVE_ALLOCATED_QTY, detail.MOVE_CONFIRM_QTY);
            List<vinventory> invs_data = null;
            var keyModel = new vinventory();
            // When the line names LOT, LOC, LPN and case together, that exact inventory key is the
            // whole search and owner, SKU and lot attributes are not added; otherwise owner and
            // SKU are always set and every non-empty attribute narrows the search.
            if (!string.IsNullOrEmpty(detail.LOT) && !string.IsNullOrEmpty(detail.LOC)
                && !string.IsNullOrEmpty(detail.LPN_ID) && !string.IsNullOrEmpty(detail.CASE_ID))
            {
                keyModel.LOT = detail.LOT;
                keyModel.LOC = detail.LOC;
                keyModel.LPN_ID = detail.LPN_ID;
                keyModel.CASE_ID = detail.CASE_ID;
            }
            else
            {
                keyModel.OWNER_ID = detail.OWNER_ID;
                keyModel.SKU_ID = detail.SKU_ID;
                if (!string.IsNullOrEmpty(detail.LOT))
                {
                    keyModel.LOT = detail.LOT;
                }
                if (!string.IsNullOrEmpty(detail.KEY_LOT))
                {
                    keyModel.KEY_LOT = detail.KEY_LOT;
                }
                if (!string.IsNullOrEmpty(detail.LOC))
                {
                    keyModel.LOC = detail.LOC;
                }
                if (!string.IsNullOrEmpty(detail.LPN_ID))
                {
                    keyModel.LPN_ID = detail.LPN_ID;
                }
                if (!string.IsNullOrEmpty(detail.CASE_ID))
                {
                    keyModel.CASE_ID = detail.CASE_ID;
                }

                if (!string.IsNullOrEmpty(detail.EXTERNAL_LOT))
                {
                    keyModel.EXTERNAL_LOT = detail.EXTERNAL_LOT;
                }
                if (!string.IsNullOrEmpty(detail.SKU_PROPERTY))
                {
                    keyModel.SKU_PROPERTY = detail.SKU_PROPERTY;
                }
                // A MinValue date counts as not set, so a defaulted date does not restrict the
                // search.
                if (detail.PRODUCE_DATE != null && detail.PRODUCE_DATE != DateTime.MinValue)
                {
                    keyModel.PRODUCE_DATE = detail.PRODUCE_DATE;
                }
                if (detail.EXPIRE_DATE != null && detail.EXPIRE_DATE != DateTime.MinValue)
                {
                    keyModel.EXPIRE_DATE = detail.EXPIRE_DATE;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR01))
                {
                    keyModel.LOT_ATTR01 = detail.LOT_ATTR01;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR02))
                {
                    keyModel.LOT_ATTR02 = detail.LOT_ATTR02;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR03))
                {
                    keyModel.LOT_ATTR03 = detail.LOT_ATTR03;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR04))
                {
                    keyModel.LOT_ATTR04 = detail.LOT_ATTR04;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR05))
                {
                    keyModel.LOT_ATTR05 = detail.LOT_ATTR05;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR06))
                {
                    keyModel.LOT_ATTR06 = detail.LOT_ATTR06;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR07))
                {
                    keyModel.LOT_ATTR07 = detail.LOT_ATTR07;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR08))
                {
                    keyModel.LOT_ATTR08 = detail.LOT_ATTR08;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR09))
                {
                    keyModel.LOT_ATTR09 = detail.LOT_ATTR09;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR10))
                {
                    keyModel.LOT_ATTR10 = detail.LOT_ATTR10;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR11))
                {
                    keyModel.LOT_ATTR11 = detail.LOT_ATTR11;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR12))
                {
                    keyModel.LOT_ATTR12 = detail.LOT_ATTR12;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR13))
                {
                    keyModel.LOT_ATTR13 = detail.LOT_ATTR13;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR14))
                {
                    keyModel.LOT_ATTR14 = detail.LOT_ATTR14;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR15))
                {
                    keyModel.LOT_ATTR15 = detail.LOT_ATTR15;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR16))
                {
                    keyModel.LOT_ATTR16 = detail.LOT_ATTR16;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR17))
                {
                    keyModel.LOT_ATTR17 = detail.LOT_ATTR17;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR18))
                {
                    keyModel.LOT_ATTR18 = detail.LOT_ATTR18;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR19))
                {
                    keyModel.LOT_ATTR19 = detail.LOT_ATTR19;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR20))
                {
                    keyModel.LOT_ATTR20 = detail.LOT_ATTR20;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR21))
                {
                    keyModel.LOT_ATTR21 = detail.LOT_ATTR21;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR22))
                {
                    keyModel.LOT_ATTR22 = detail.LOT_ATTR22;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR23))
                {
                    keyModel.LOT_ATTR23 = detail.LOT_ATTR23;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR24))
                {
                    keyModel.LOT_ATTR24 = detail.LOT_ATTR24;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR25))
                {
                    keyModel.LOT_ATTR25 = detail.LOT_ATTR25;
                }
                // Attributes 26 to 30 are tested only for null, unlike the string attributes
                // above, so any value they hold joins the search.
                if (detail.LOT_ATTR26 != null)
                {
                    keyModel.LOT_ATTR26 = detail.LOT_ATTR26;
                }
                if (detail.LOT_ATTR27 != null)
                {
                    keyModel.LOT_ATTR27 = detail.LOT_ATTR27;
                }
                if (detail.LOT_ATTR28 != null)
                {
                    keyModel.LOT_ATTR28 = detail.LOT_ATTR28;
                }
                if (detail.LOT_ATTR29 != null)
                {
                    keyModel.LOT_ATTR29 = detail.LOT_ATTR29;
                }
                if (detail.LOT_ATTR30 != null)
                {
                    keyModel.LOT_ATTR30 = detail.LOT_ATTR30;
                }
                if (!string.IsNullOrEmpty(detail.FACTORY_CODE))
                {
                    keyModel.FACTORY_CODE = detail.FACTORY_CODE;
                }
                if (!string.IsNullOrEmpty(detail.STORAGE_LOCATION))
                {
                    keyModel.STORAGE_LOCATION = detail.STORAGE_LOCATION;
                }
            }
            var searchPara = invcommonMethod.GetSearchParaByModel(keyModel);
            // Without preset rows the inventory view is queried with an AVAILABLE_QTY condition
            // added. Preset rows from Allocate or SetInvMoveInvs are only filtered by the same
            // model and skip the rotation sort, the pack filter and FilterAllocatedInvs.
            if (this.invs == null)
            {
                searchPara.QueryModel.Items.Add(new ConditionItem()
                {
                    Method = QueryMethod.AtLeastOneForCheck,
                    Field = "AVAILABLE_QTY",
                    Value = 0
                });
                var db = unitofWork.DataContext.vinventory.AsNoTracking().Where(searchPara.QueryModel);
                // A rotation rule in the options orders the candidates by the sort
                // InvConditionManager builds for it, so the greedy fill below takes stock in that
                // order; without one the query order is used.
                if (this.options != null && !string.IsNullOrEmpty(this.options.RotationRuleId))
                {
                    var conditionManger = this.unity.Resolve<InvConditionManager>();
                    var option = new InvConditionOption()
                    {
                        ROTATION_RULE_ID = this.options.RotationRuleId,
                        HAS_AVAILABLE_QTY_FIELD = true,
                        NEED_TABLE_NAME = false
                    };
                    conditionManger.SetConditions(option);
                    string sort = conditionManger.GetSort();
                    db = db.OrderBy(sort);
                }
                invs_data = db.ToList();
                // With a pack in the options, rows whose lot has no lot_attribute entry for that
                // pack are dropped; the lookup only runs when there are rows, and when every lot
                // matches the list is kept whole.
                if (this.options != null && !string.IsNullOrEmpty(this.options.InvPackId))
                {
                    if (invs_data.Count > 0)
                    {
                        //判断lot是否存在该pack即可，因为就未区分pack2~pack5先不合并
                        var lotIds = invs_data.Select(n => n.LOT).Distinct().ToList();
                        var matchPackIdlotIds = unitofWork.DataContext.lot_attribute.AsNoTracking().Where(n => lotIds.Contains(n.LOT) && this.options.InvPackId == n.PACK_ID).Select(n => n.LOT).Distinct().ToList();
                        if (matchPackIdlotIds.Count != lotIds.Count)
                        {
                            invs_data = invs_data.Where(n => matchPackIdlotIds.Contains(n.LOT)).ToList();
                        }
                    }                   
                }
                // Takes off stock that earlier lines of the same SKU already put on picks.
                FilterAllocatedInvs(invs_data);

            }
            else
            {
                invs_data = invs.AsQueryable().Where(searchPara.QueryModel).ToList();
            }
            // An empty candidate list stops the whole Allocate run with a BusinessException.
            if (invs_data == null || invs_data.Count == 0)
            {
                throw new BusinessException(C.R("找不到库存"));
            }
            foreach (var i in invs_data)
            {
                // Each pick starts as a copy of the line; source fields the line leaves empty are
                // taken from the inventory row, so a line given only by SKU ends up with a
                // concrete LOT, LOC, LPN and case per pick.
                var move_pick_model = CommonMethod.MapData<inv_move_detail, inv_move_pick_detail>(detail, new inv_move_pick_detail());
                if (string.IsNullOrEmpty(detail.LOT))
                {
                    move_pick_model.LOT = i.LOT;
                }
                else
                {
                    move_pick_model.LOT = detail.LOT;
                }
                if (string.IsNullOrEmpty(detail.KEY_LOT))
                {
                    move_pick_model.KEY_LOT = i.KEY_LOT;
                }
                else
                {
                    move_pick_model.KEY_LOT = detail.KEY_LOT;
                }
                if (string.IsNullOrEmpty(detail.LOC))
                {
                    move_pick_model.LOC = i.LOC;
                }
                else
                {
                    move_pick_model.LOC = detail.LOC;
                }
                if (CommonMethod.CheckIsNull(detail.LPN_ID))
                {
                    move_pick_model.LPN_ID = i.LPN_ID;
                }
                else
                {
                    move_pick_model.LPN_ID = detail.LPN_ID;
                }
                if (CommonMethod.CheckIsNull(detail.CASE_ID))
                {
                    move_pick_model.CASE_ID = i.CASE_ID;
                }
                else
                {
                    move_pick_model.CASE_ID = detail.CASE_ID;
                }
                // An empty target location means the stock stays in the row's own location.
                if (string.IsNullOrEmpty(detail.TO_LOC))
                { 
                    move_pick_model.TO_LOC = i.LOC;
                }
                else
                {
                    move_pick_model.TO_LOC = detail.TO_LOC;
                }
                // An empty target LPN normally follows the source row's LPN; with
                // IsMoveToEmptyLpnCase the line's empty value is kept. The case id below follows
                // the same rule.
                if (CommonMethod.CheckIsNull(detail.TO_LPN_ID))
                {
                    if (options == null || !options.IsMoveToEmptyLpnCase)
                    {
                        move_pick_model.TO_LPN_ID = i.LPN_ID;
                    }
                    else
                    {
                        move_pick_model.TO_LPN_ID = detail.TO_LPN_ID;
                    }
                }
                else
                {
                    move_pick_model.TO_LPN_ID = detail.TO_LPN_ID;
                }
                if (CommonMethod.CheckIsNull(detail.TO_CASE_ID))
                {
                    if (options == null || !options.IsMoveToEmptyLpnCase)
                    { 
                        move_pick_model.TO_CASE_ID = i.CASE_ID;
                    }
                    else
                    {
                        move_pick_model.TO_CASE_ID = detail.TO_CASE_ID;
                    }
                }
                else
                {
                    move_pick_model.TO_CASE_ID = detail.TO_CASE_ID;
                }
                // FillPick gives the pick a GUID if it has none, status New and the header's
                // device-task flag.
                this.FillPick(move_pick_model);    
                decimal? availableQty = i.AVAILABLE_QTY;
                // Quantity that options.OccupyInvs reserves under the same inventory key is taken
                // away first. A row is skipped when nothing remains.
                if (options != null && options.OccupyInvs != null)
                {
                    var key = CommonMethod.GenerateUniqueKey(new InvKey() { LOT = i.LOT, LOC = i.LOC, LPN_ID = i.LPN_ID, CASE_ID = i.CASE_ID });
                    if (options.OccupyInvs.ContainsKey(key))
                    {
                        availableQty = availableQty - options.OccupyInvs[key];
                    }
                    if (availableQty <= 0)
                    {
                        continue;
                    }
                }

                // Greedy fill: a row no larger than the open quantity is taken whole and the rest
                // carries on. Example: open 10, row 6 gives a pick of 6 and leaves 4; the next row
                // of 8 gives a pick of 4, leaves 0 and the loop stops.
                if (qty >= availableQty)
                {
                    move_pick_model.MOVE_QTY = availableQty;
                    qty = qty - availableQty.GetValueOrDefault();
                }
                else
                {
                    move_pick_model.MOVE_QTY = qty;
                    qty = 0;
                }
                move_pick_model.ConvertNULL();
                move_pick_model.AutoFillModelData(this.unity);
                picks.Add(move_pick_model);
                if (qty <= 0)
                {
                    break;
                }
            }
            return picks;
        }

        /// <summary>
        /// Keeps an existing GUID so a pick built elsewhere keeps its identity; the status is
        /// always reset to New and the device-task flag is copied from the header, so the order
        /// must be loaded first.
        /// </summary>
        protected void FillPick(inv_move_pick_detail movePickModel)
        {
            if (string.IsNullOrEmpty(movePickModel.GUID))
            {
                movePickModel.GUID = Guid.NewGuid().ToString("N");
            }
            movePickModel.MOVE_STATUS_SC = InvMoveStatus.New;
            movePickModel.IS_CREATE_DEVICE_TASK = this.order.IS_GENERATE_DEVICE_TASK;
        }

        /// <summary>
        /// 设置需要执行的数据
        /// </summary>
        /// <param name="pickIds"></param>
        public void SetProcessData(List<string> pickIds)
        {
            // Loads the picks with the given GUIDs through the repository; Confirm and
            // CancelAllocate then process exactly these rows.
            this.picks = repo.GetByIDs<inv_move_pick_detail>(x => x.GUID, pickIds);
        }

        public void SetProcessData(List<inv_move_pick_detail> picks)
        {
            this.picks = picks;
        }

        /// <summary>
        /// Keeps the picks as the map's keys and remembers the amounts, so Confirm can confirm less
        /// than a pick's MOVE_QTY. Example: a pick of 10 mapped to 4 lowers its line's allocated
        /// quantity by 4 and raises confirmed by 4, while the pick itself is still marked
        /// Confirmed.
        /// </summary>
        public void SetProcessData(Dictionary<inv_move_pick_detail, decimal> pickDatas)
        {
            this.SetProcessData(pickDatas.Keys.ToList());
            this.pickDatas = pickDatas;
        }

        /// <summary>
        /// 确认移库单
        /// </summary>
        /// <param name="moveId"></param>
        public void MoveConfirm(string moveId)
        {
            // Confirmation runs under a lock named InvMoveConfirm for this move id, given the
            // warehouse id and an expiry of 60 * 1000 * 1 before Lock is called. ProhibitCommit
            // and ResetCommit bracket Init and Confirm, and the final Commit runs before the using
            // block disposes the lock.
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<LocOperationDesc>("InvMoveConfirm", moveId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                locker.SetWhId(CommonMethod.GetWhGid(this.unity));
                locker.SetExpireTime(60 * 1000 * 1);
                locker.Lock();
                unitofWorkWrap.ProhibitCommit();
                this.Init(moveId);
                this.Confirm();
                unitofWorkWrap.ResetCommit();
                this.unitofWorkWrap.Commit();

            }
        }

        /// <summary>
        /// Must be set before Init so that GetOrder and the Details getter read the preloaded data.
        /// </summary>
        public void SetRelatedData(CacheInvMoveRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        public void SetToInvKey(InvKeyDTO toInvKey)
        {
            this.toInvKey = toInvKey;
        }

        /// <summary>
        /// Confirms with a target key that carries only a location; UpdateDestinationInfo then
        /// applies it to every processed pick.
        /// </summary>
        public void Confirm(string toloc)
        {
            this.SetToInvKey(new InvKeyDTO(null, toloc, null, null));
            this.Confirm();
        }

        /// <summary>
        /// Confirms picks: it chooses them, applies the caller's target and checks the target
        /// locations. For each line with picks it moves quantity from allocated to confirmed, posts
        /// stock and transactions, and sets the line status. The header status, confirmed total,
        /// confirmer and date follow, the Confirmed step is stamped, and the operation and post
        /// event are logged before the commit. The order must be PartAllocated, Allocated or
        /// PartConfirmed unless options ignore the status.
        /// </summary>
        public void Confirm()
        {
            var invTransRecord = this.unity.Resolve<InvTransRecord>();
            var cacheLocation = this.unity.Resolve<CacheLocationData>();
            var loginUser = Utility.GetLoginUser();
            // Change detection is switched off unless options exist with IsDisableDetect false.
            if (this.options == null || this.options.IsDisableDetect)
            {
                this.unitofWorkWrap.DisableDetect();
            }

            CheckExist();
            CheckOrderStatus(InvMoveStatus.PartAllocated, InvMoveStatus.Allocated, InvMoveStatus.PartConfirmed);
            List<inv_move_pick_detail> processDatas = null;
            // Pick source: right after Create on this instance without preset picks, the New picks
            // are read through the wrapper; picks set by SetProcessData are used as given;
            // otherwise the repository returns the order's New picks.
            if (isCreate && picks == null)
            {
                processDatas = unitofWorkWrap.GetByQuery<inv_move_pick_detail>(q => q.MOVE_ID == order.MOVE_ID, null).Where(q => q.MOVE_STATUS_SC == InvMoveStatus.New).ToList();
            }
            else if (picks != null)
            {
                processDatas = this.picks;
            }
            else
            {
                processDatas = repo.GetByQuery<inv_move_pick_detail>(q => q.MOVE_ID == order.MOVE_ID && q.MOVE_STATUS_SC == InvMoveStatus.New);
            }
            // The first pick's target is read before UpdateDestinationInfo overwrites it.
            // isSameToLoc compares it case-insensitively with the caller's target location, and on
            // a match CheckToLocValid skips the location check.
            var toLoc = processDatas.FirstOrDefault()?.TO_LOC;

            CheckHasProcessData(processDatas);
            UpdateDestinationInfo(processDatas);
            bool isSameToLoc = toInvKey?.LOC != null && toInvKey.LOC.Equals(toLoc, StringComparison.OrdinalIgnoreCase);
            CheckToLocValid(processDatas, isSameToLoc);
            // Picks are grouped by line id and only lines that have at least one pick are
            // processed, so keyPick[item.LINE_ID] always finds its group.
            var keyPick = processDatas.GroupBy(n => n.LINE_ID).ToDictionary(n => n.Key, n => n.ToList());
            var lineIds = keyPick.Keys.ToArray();
            var releteDetails = this.Details.Where(q => lineIds.Contains(q.LINE_ID)).ToList();

            StringBuilder sbLotNo = new StringBuilder();

            decimal confirmQty = 0;
            foreach (var item in releteDetails)
            {
                var processDatasPart = keyPick[item.LINE_ID];
                foreach (var pickModel in processDatasPart)
                {
                    CommonMethod.MapData(item, new inv_move_detail());
                    pickModel.MOVE_STATUS_SC = InvMoveStatus.Confirmed;
                    if (!isCreate&&this.isAutoCommit)
                    {
                        repo.Update(pickModel);
                    }
                    // Each pick moves its quantity from allocated to confirmed on its line.
                    // Example: a line of 10 fully allocated and a pick of 6 leave allocated 4 and
                    // confirmed 6, so the line becomes PartConfirmed below; it becomes Confirmed
                    // once confirmed reaches 10.
                    item.MOVE_ALLOCATED_QTY = item.MOVE_ALLOCATED_QTY - (this.pickDatas != null ? this.pickDatas[pickModel] : pickModel.MOVE_QTY);
                    item.MOVE_CONFIRM_QTY = item.MOVE_CONFIRM_QTY + (this.pickDatas != null ? this.pickDatas[pickModel] : pickModel.MOVE_QTY);
                    confirmQty = confirmQty + (this.pickDatas != null ? this.pickDatas[pickModel] : pickModel.MOVE_QTY.GetValueOrDefault());

                    this._invfunction.SendInvMoveConfirmMessage(pickModel, unity, false);
                }
                // Stock is posted per line after all its picks are marked, with the Confirmed
                // step, so UpdateInventory uses MoveConfirm with post-save.
                UpdateInventory(invTransRecord, processDatasPart, InvMoveStatus.Confirmed);
                CreateInvTrans(invTransRecord, processDatasPart, InvMoveStatus.Confirmed);
                item.MOVE_STATUS_SC = item.MOVE_QTY == item.MOVE_CONFIRM_QTY ? InvMoveStatus.Confirmed : InvMoveStatus.PartConfirmed;
                this.AutoFillModelData(item);
                if (!isCreate&&this.isAutoCommit)
                {
                    repo.Update(item);
                }

            }
            // The header status is derived from the line statuses just set, and confirmQty adds
            // only this run's amounts to the header's confirmed total.
            int st = this.GetOrderStatus();
            order.MOVE_STATUS_SC = st;
            this.order.TOTAL_CONFIRM_QTY = this.order.TOTAL_CONFIRM_QTY + confirmQty;
            // The confirmer comes from the options when given, else the logged-in user.
            this.order.MOVE_CONFIRM_BY = string.IsNullOrEmpty(this.options?.MoveConfirmBy) ? loginUser.UserID : this.options?.MoveConfirmBy;
            this.order.MOVE_CONFIRM_DATE = DateTime.Now;
            this.AutoFillModelData(this.order);
            // The Confirmed step is stamped finished only when IsCompleted finds the order done
            // for that step.
            UpdateStatus(InvMoveStatus.Confirmed, IsCompleted(InvMoveStatus.Confirmed));
            if (!isCreate&&this.isAutoCommit)
            {
                repo.Update(order);
            }
            Operation(OperationLog.Operation.Confirm);
            SendEventLog(processDatas, InvMoveStatus.Confirmed);
            unitofWorkWrap.Commit();

        }

        /// <summary>
        /// 接受任务
        /// </summary>
        public void ReceiveTask()
        {
            // Stamps the picks set with SetProcessData with the current user and one shared
            // timestamp; nothing is saved here, so the caller persists the picks.
            var loginUser = Utility.GetLoginUser();
            var date = DateTime.Now;
            foreach (var pick in this.picks)
            {
                pick.DESIGNATE_BY = loginUser.UserID;
                pick.DESIGNATE_DATE = date;
            }
        }

        /// <summary>
        /// Without a target key the picks keep their own TO_ fields. Otherwise Extend applies the
        /// key to the TO_-prefixed fields of every pick, and gray-box mode then maps the new target
        /// location.
        /// </summary>
        private void UpdateDestinationInfo(List<inv_move_pick_detail> processData)
        {
            if (this.toInvKey == null)
            {
                return;
            }
            foreach (var item in processData)
            {
                item.Extend(toInvKey, "TO_");
            }
            this.CalcPhysicsActualLoc(processData);
        }

        /// <summary>
        /// Requires both the order's cached lines and the given subset to be non-empty, with a
        /// separate message for each case.
        /// </summary>
        private void CheckHasDetail(List<inv_move_detail> details)
        {
            if (this.Details.Count == 0)
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00005"));
            }
            if (details.Count == 0)
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00006"));
            }
        }

        /// <summary>
        /// Stops Confirm and CancelAllocate when there is no pick to work on.
        /// </summary>
        private void CheckHasProcessData(List<inv_move_pick_detail> processData)
        {
            if (processData.Count == 0)
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00007"));
            }
        }

        /// <summary>
        /// 分配: every line with quantity still to allocate takes stock (the given rows, else the
        /// inventory view) through GeneratePicks; stock already taken by earlier lines of the same
        /// SKU in this run is left out. The picks are saved, the stock is moved to allocated and
        /// the lines, the order status and the allocate step follow.
        /// </summary>
        public void Allocate(List<vinventory> invs = null, bool isNotCheckStatus = false)
        {
            var invTransRecord = this.unity.Resolve<InvTransRecord>();
            var invcommonMethod = this.unity.Resolve<InvCommonMethod>();
            // Rows passed in replace this.invs for the rest of this instance's life, since nothing
            // here or in Reset sets it back to null.
            if (invs != null)
            {
                this.invs = invs;
            }
            CheckExist();
            // isNotCheckStatus skips the status check; otherwise only New and PartAllocated orders
            // can be allocated.
            if (!isNotCheckStatus)
            {
                CheckOrderStatus(InvMoveStatus.New, InvMoveStatus.PartAllocated);
            }
            var allPicks = new List<inv_move_pick_detail>();
            // Lines with no open quantity left are skipped.
            foreach (var detail in this.Details.Where(d => CommonMethod.GetDecReduce(d.MOVE_QTY, d.MOVE_ALLOCATED_QTY, d.MOVE_CONFIRM_QTY) > 0).ToList())
            {
                // The SKU's running totals from earlier lines go to GeneratePicks through
                // invKeyQtyDatas before the picks are built, and the new picks are recorded right
                // after, so the next line of that SKU sees them.
                this.invKeyQtyDatas = SkuAllocatedInvs.TryGetValue(detail.SKU_ID, out var allocatedInvs) ? allocatedInvs : null;
                var picks = GeneratePicks(this.invs, invTransRecord, invcommonMethod, detail);
                RecordAlreadyAllocateInvs(detail.SKU_ID, picks);
                var qty = picks.Sum(p => p.MOVE_QTY.GetValueOrDefault());
                if (qty > 0)
                {
                    detail.MOVE_ALLOCATED_QTY = detail.MOVE_ALLOCATED_QTY.GetValueOrDefault() + qty;
                    // Line status after allocation: any confirmed quantity gives PartConfirmed;
                    // otherwise Allocated once allocated reaches the move quantity, else
                    // PartAllocated. Example: move 10 with picks of 6 gives PartAllocated; a later
                    // run adding 4 gives Allocated.
                    detail.MOVE_STATUS_SC = detail.MOVE_CONFIRM_QTY.GetValueOrDefault() > 0 ? InvMoveStatus.PartConfirmed
                        : detail.MOVE_ALLOCATED_QTY >= detail.MOVE_QTY ? InvMoveStatus.Allocated : InvMoveStatus.PartAllocated;
                    this.AutoFillModelData(detail);
                    if (!isCreate && this.isAutoCommit)
                    {
                        repo.Update(detail);
                    }
                }
                allPicks.AddRange(picks);
            }
            this.invKeyQtyDatas = null;
            // All picks of the run are inserted together and then posted with the Allocated step,
            // which makes UpdateInventory use MoveAllocate without post-save.
            unitofWorkWrap.Insert(allPicks);
            UpdateInventory(invTransRecord, allPicks, InvMoveStatus.Allocated);
            order.MOVE_STATUS_SC = GetOrderStatus();
            this.AutoFillModelData(this.order);
            // The Allocated step is stamped finished when IsCompleted finds nothing left to
            // allocate.
            UpdateStatus(InvMoveStatus.Allocated, IsCompleted(InvMoveStatus.Allocated));
            if (!isCreate && this.isAutoCommit)
            {
                repo.Update(order);
            }
            Operation(OperationLog.Operation.Allocation);
            unitofWorkWrap.Commit();
            // Kept for CreateAndOneClickProcess and CreateDetailAndOneClickProcess, which pass
            // these picks to Confirm.
            this.allocatedPicks = allPicks;
        }

        /// <summary>The picks made by the last Allocate.</summary>
        private List<inv_move_pick_detail> allocatedPicks;

        /// <summary>
        /// Creates the move with its lines and allocates it; with step Confirmed the picks just
        /// made are confirmed as well.
        /// </summary>
        public string CreateAndOneClickProcess(InvMoveEditDTO dto, List<InvMoveDetailEditDTO> detailDtos, int step)
        {
            // Create sets isCreate, so the Allocate and Confirm that follow leave repo.Update out;
            // Allocate takes stock from rows set with SetInvMoveInvs when there are any, else from
            // the database.
            var moveId = Create(dto);
            CreateDetails(detailDtos);
            Allocate();
            if (step == InvMoveStatus.Confirmed)
            {
                // Only the picks of this run are confirmed; without SetProcessData, Confirm would
                // look up the New picks by itself.
                SetProcessData(this.allocatedPicks);
                Confirm();
            }
            return moveId;
        }

        /// <summary>
        /// The lines are added to the existing move and it is taken through in one go like
        /// CreateAndOneClickProcess: allocated from step Allocated on, and with step Confirmed the
        /// picks just made are confirmed as well; a New step only adds the lines.
        /// </summary>
        public void CreateDetailAndOneClickProcess(string moveId, List<InvMoveDetailEditDTO> detailDtos, int step)
        {
            // Init loads the order only when it differs from the one already held; new lines
            // follow the highest line id in the database unless this instance created the order.
            Init(moveId);
            CreateDetails(detailDtos);
            if (step == InvMoveStatus.New)
            {
                return;
            }
            Allocate();
            if (step == InvMoveStatus.Confirmed)
            {
                SetProcessData(this.allocatedPicks);
                Confirm();
            }
        }

        /// <summary>
        /// 取消分配: the New picks of the order (or those set with SetProcessData) give their
        /// stock back (the allocation posted negative, as InvMoveService.DetailsDelete does), are
        /// deleted, and the lines, the order status and the allocate step follow.
        /// </summary>
        public void CancelAllocate()
        {
            var invTransRecord = this.unity.Resolve<InvTransRecord>();
            CheckExist();
            CheckOrderStatus(InvMoveStatus.PartAllocated, InvMoveStatus.Allocated, InvMoveStatus.PartConfirmed);
            CheckAllowedMoveCancelAllocate();
            // Explicit picks win; otherwise every New pick of the order is released.
            var processDatas = this.picks ?? repo.GetByQuery<inv_move_pick_detail>(q => q.MOVE_ID == order.MOVE_ID && q.MOVE_STATUS_SC == InvMoveStatus.New);
            CheckHasProcessData(processDatas);
            foreach (var pick in processDatas)
            {
                invTransRecord.ExecuteSpInventory(unitofWork, pick, "inv_move_pick_detail", "N", InvOperationType.MoveAllocate, CommonMethod.GetDecReduce(0, pick.MOVE_QTY),
                    null, true, this.unitofWorkWrap.ExecuteSql, newUnitofWork: this.unitofWorkWrap);
                // First requires each pick's line to be among the cached Details.
                var detail = this.Details.First(d => d.LINE_ID == pick.LINE_ID);
                detail.MOVE_ALLOCATED_QTY = detail.MOVE_ALLOCATED_QTY.GetValueOrDefault() - pick.MOVE_QTY.GetValueOrDefault();
                // Line status after release: PartConfirmed when anything is confirmed,
                // PartAllocated while allocation remains, else New. Example: allocated 10 and a
                // released pick of 4 leave 6, PartAllocated; releasing the other 6 leaves 0, New.
                detail.MOVE_STATUS_SC = detail.MOVE_CONFIRM_QTY.GetValueOrDefault() > 0 ? InvMoveStatus.PartConfirmed
                    : detail.MOVE_ALLOCATED_QTY.GetValueOrDefault() > 0 ? InvMoveStatus.PartAllocated : InvMoveStatus.New;
                this.AutoFillModelData(detail);
                // Lines and the order are updated through the repository here whatever isCreate
                // and isAutoCommit hold, and each pick row is deleted through the wrapper.
                repo.Update(detail);
                unitofWorkWrap.Delete(pick);
            }
            order.MOVE_STATUS_SC = GetOrderStatus();
            this.AutoFillModelData(this.order);
            // The allocate step is reopened; it is cleared when nothing is allocated any more.
            UpdateStatus(InvMoveStatus.Allocated, !this.Details.Any(d => d.MOVE_ALLOCATED_QTY.GetValueOrDefault() > 0 || d.MOVE_CONFIRM_QTY.GetValueOrDefault() > 0), true);
            repo.Update(order);
            Operation(OperationLog.Operation.CancelAllocation);
            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// Header status from line statuses: no lines give New, and a single distinct status is
        /// taken as is. With mixed statuses the numerically largest code decides: Confirmed becomes
        /// PartConfirmed, Allocated becomes PartAllocated, and any other largest code is returned
        /// unchanged. Example: lines Confirmed and New give PartConfirmed when Confirmed is the
        /// largest code present.
        /// </summary>
        private int GetOrderStatus()
        {
            if (this.Details.IsEmpty())
            {
                return InvMoveStatus.New;
            }
            List<int> statusList = this.Details.Select(n => n.MOVE_STATUS_SC).Distinct().ToList();
            if (statusList.Count == 1)
            {
                return statusList.First();
            }
            int max = statusList.Max();
            if (max == InvMoveStatus.Confirmed)
            {
                return InvMoveStatus.PartConfirmed;
            }
            if (max == InvMoveStatus.Allocated)
            {
                return InvMoveStatus.PartAllocated;
            }
            return max;
        }

        /// <summary>
        /// 配库取消
        /// </summary>
        /// <param name="moveId"></param>
        public void DeleteFromAllocate(string moveId)
        {
            // Reset comes first because Init only resets when the id changes, so cached lines
            // would survive a repeated call for the same move. CancelAllocate needs an allocated
            // order, and Delete at the end needs the recomputed status to be New.
            Reset();
            Init(moveId);
            CancelAllocate();
            unitofWorkWrap.Delete(this.Details);
            unitofWorkWrap.Delete(this.SerialDetails);
            Delete();
        }

        /// <summary>
        /// Removes the header and its step rows only; the lines and serial lines are removed by the
        /// caller, as DeleteFromAllocate does before calling it.
        /// </summary>
        public void Delete()
        {
            CheckExist();
            CheckOrderStatus(InvMoveStatus.New);
            unitofWorkWrap.Delete(order);
            unitofWorkWrap.Delete(Process);
            Operation(OperationLog.Operation.Delete);
            unitofWorkWrap.Commit();
        }

        public void DeleteDetails()
        {
            // The ids are copied first because DeleteDetail removes each line from Details while
            // the loop runs. Each DeleteDetail and DeleteSerialDetail call commits on its own, and
            // every line must still be New.
            var toDeleteIds = this.Details.Select(x => x.LINE_ID).ToList();
            foreach (var id in toDeleteIds)
            {
                DeleteDetail(id);
                DeleteSerialDetail(id);
            }
            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// 创建并一键配库
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="detailDtos"></param>
        /// <returns></returns>
        public string CreateAndOneClickAllocate(InvMoveEditDTO dto, List<InvMoveDetailEditDTO> detailDtos)
        {
            // Reset drops cached lines, step rows and picks of an earlier order before the new
            // header is created.
            Reset();
            return CreateAndOneClickProcess(dto, detailDtos, InvMoveStatus.Allocated);
        }

        public string CreateAndOneClickConfirm(InvMoveEditDTO dto, List<InvMoveDetailEditDTO> detailDtos)
        {
            Reset();
            return CreateAndOneClickProcess(dto, detailDtos, InvMoveStatus.Confirmed);
        }

        /// <summary>
        /// 获取单个库存移动单
        /// </summary>
        /// <param name="moveId"></param>
        /// <returns></returns>
        public inv_move GetOrder(string moveId)
        {
            // With related data set, its order is returned whatever id is asked for.
            if (this.relatedData != null)
            {
                return this.relatedData.GetOrder();
            }
            return repo.GetByID<inv_move>(moveId);
        }

        /// <summary>
        /// 获取库存移动单明细
        /// </summary>
        /// <param name="moveId"></param>
        /// <returns></returns>
        public List<inv_move_detail> GetDetails(string moveId)
        {
            var details = repo.GetQueryableByQuery<inv_move_detail>(n => n.MOVE_ID == moveId);
            // The filter is applied in the query, so filtered-out lines never enter Details.
            if (this.detailFilter != null)
            {
                details = details.Where(this.detailFilter);
            }
            return details.ToList();
        }

        /// <summary>
        /// 获取库存移动单序列号明细
        /// </summary>
        /// <param name="moveId"></param>
        /// <returns></returns>
        public List<inv_move_serial_detail> GetSerialDetails(string moveId)
        {
            var details = repo.GetQueryableByQuery<inv_move_serial_detail>(n => n.MOVE_ID == moveId);
            if (this.serialDetailFilter != null)
            {
                details = details.Where(this.serialDetailFilter);
            }
            return details.ToList();
        }

        /// <summary>
        /// 获取库存移动单所有的状态
        /// </summary>
        /// <param name="moveId"></param>
        /// <returns></returns>
        public List<inv_move_status> GetInvMoveStatus(string moveId)
        {
            return repo.GetByQuery<inv_move_status>(s => s.ORDER_ID == moveId);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(string moveId)
        {
            // Reloads only when no order is held or the id differs; the same id keeps all caches.
            // A blank id skips the read, so the order already held (or null) stays, yet the caches
            // are still reset.
            if (this.order == null || moveId != this.order.MOVE_ID)
            {
                this.invMoveId = moveId;
                if (!string.IsNullOrWhiteSpace(moveId))
                {
                    order = GetOrder(this.invMoveId);
                }
                Reset();
            }
        }

        /// <summary>
        /// Replaces the cached lines; Reset, or Init with another id, drops them again.
        /// </summary>
        public void SetDetails(List<inv_move_detail> details)
        {
            this.Details = details;
        }

        /// <summary>
        /// Clears the lazily loaded step rows, lines and picks; serial lines, options, preset
        /// inventory rows, isCreate, skuAllocatedInvs and usedInvs are kept.
        /// </summary>
        protected virtual void Reset()
        {
            this.Process = null;
            this.Details = null;
            this.picks = null;
        }

        /// <summary>
        /// 检查非空字段
        /// </summary>
        /// <param name="invMove"></param>
        private void CheckRequired(InvMoveEditDTO invMove)
        {
            if (string.IsNullOrEmpty(invMove.OWNER_ID))
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00009"));
            }
        }

        /// <summary>
        /// Each line must name at least one of SKU_ID, LOC, LPN_ID or CASE_ID; values are read by
        /// reflection and trimmed before the CheckIsNull test.
        /// </summary>
        private void CheckRequired(List<InvMoveDetailEditDTO> invMoveDetails)
        {
            var setFields = new List<string>() { "SKU_ID", "LOC", "LPN_ID", "CASE_ID" };
            var props = typeof(InvMoveDetailEditDTO).GetProperties().Where(w => setFields.Contains(w.Name)).ToList();
            foreach (var item in invMoveDetails)
            {
                bool setAtLeastOne = false;
                foreach (var prop in props)
                {
                    if (!CommonMethod.CheckIsNull(prop.GetValue(item, null)?.ToString().Trim()))
                    {
                        setAtLeastOne = true;
                        break;
                    }
                }
                if (!setAtLeastOne)
                {
                    throw new BusinessException(string.Format(C.R("InvService_00003"), C.R("SKU_ID") + "," + C.R("LOC") + "," + C.R("LPN_ID") + "," + C.R("CASE_ID")));
                }
            }
        }

        /// <summary>
        /// Owner and SKU owner may be left out on a line, but a given value must equal the
        /// header's.
        /// </summary>
        private void CheckDataConsistence(List<InvMoveDetailEditDTO> invMoveDetails)
        {
            foreach (var detail in invMoveDetails)
            {
                if (!string.IsNullOrEmpty(detail.OWNER_ID) && detail.OWNER_ID != this.order.OWNER_ID)
                {
                    throw new BusinessException(StringExtensions.FormatStr(C.R("InvMoveServiceNew_00010"), new object[] { C.R("OWNER_ID") }));
                }
                if (!string.IsNullOrEmpty(detail.SKU_OWNER_ID) && detail.SKU_OWNER_ID != this.order.SKU_OWNER_ID)
                {
                    throw new BusinessException(StringExtensions.FormatStr(C.R("InvMoveServiceNew_00010"), new object[] { C.R("SKU_OWNER_ID") }));
                }
            }
        }

        /// <summary>
        /// A missing, zero or negative quantity on any line stops the whole batch.
        /// </summary>
        private void CheckMoveQty(List<InvMoveDetailEditDTO> invMoveDetails)
        {
            foreach (var mvdetail in invMoveDetails)
            {
                if (mvdetail.MOVE_QTY != null && mvdetail.MOVE_QTY > 0)
                {
                    continue;
                }
                throw new BusinessException(StringExtensions.FormatStr(C.R("InvMoveServiceNew_00011"), new object[] { C.R("MOVE_QTY") }));
            }
        }

        private void CheckOwnerExists(string ownerId)
        {
            var owner = ownerInfo.GetOwner(ownerId, false);
            if (owner == null)
            {
                throw new BusinessException(StringExtensions.FormatStr(C.R("InvMoveServiceNew_00012"), new object[] { C.R("OWNER_ID"), ownerId }));
            }
        }

        /// <summary>
        /// SKUs are looked up under the header's SKU owner, not the line's; CreateDetails registers
        /// them in the cache first.
        /// </summary>
        private void CheckSkuExists(List<string> skuIds)
        {
            foreach (var skuId in skuIds)
            {
                var sku = ownerInfo.GetSku(this.order.SKU_OWNER_ID, skuId, false);
                if (sku == null)
                {
                    throw new BusinessException(StringExtensions.FormatStr(C.R("InvMoveServiceNew_00012"), new object[] { C.R("SKU_ID"), skuId }));
                }
            }
        }

        private string GeneratedId()
        {
            return NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", CommonMethod.GetWh(unity));
        }

        /// <summary>
        /// Builds one step row per field of InvMoveStatus whose name lacks Part, in the order
        /// reflection returns the fields, with SEQ_NO 10, 20, 30 and so on. The status number and
        /// name come from the INV_MOVE_STATUS code entry for the field's value, so each such value
        /// needs an entry. UpdateStatus, Close and RepireOrderStatus later find rows by STATUS, so
        /// New, Allocated, Confirmed and Closed have to be among them.
        /// </summary>
        private List<inv_move_status> GenerateStatus(InvMoveEditDTO dto)
        {
            var statusList = new List<inv_move_status>();
            var props = typeof(InvMoveStatus).GetFields();
            var syscode = new SysCodeSetting(SysCodeSetting.INV_MOVE_STATUS, unity);
            int index = 10;
            foreach (var field in props)
            {
                if (field.Name.Contains("Part"))
                {
                    continue;
                }
                // GetValue on a static field ignores its argument, so this reads the constant's
                // value.
                var detail = syscode.GetDetail(field.GetValue(field).ToString());
                var status = new inv_move_status();
                status.GUID = Guid.NewGuid().ToString("N");
                status.ORDER_ID = dto.MOVE_ID;
                status.SEQ_NO = index;
                status.STATUS = int.Parse(detail.SYS_CODE);
                status.STATUS_NAME = detail.SYS_CODE_DESCR_CH;
                status.WH_ID = CommonMethod.GetWhGid(this.unity);
                this.AutoFillModelData(status);
                statusList.Add(status);
                index += 10;
            }
            return statusList;
        }

        /// <summary>
        /// Forward (isForward false) records the user, sets the begin date only once and the end
        /// date when the step is complete. Backward (isForward true) clears the end date, and with
        /// isComplted true also clears the begin date and user, reopening the step fully. The step
        /// row must exist in Process; repo.Update is skipped for an order created here or with
        /// auto-commit off.
        /// </summary>
        private void UpdateStatus(int step, bool isComplted = true, bool isForward = false)
        {
            var loginUser = Utility.GetLoginUser();
            var process = this.Process.FirstOrDefault(n => n.STATUS == step);
            if (!isForward)
            {
                process.EXECUTE_BY = loginUser.UserID;
                if (process.EXECUTE_B_DATE == null)
                {
                    process.EXECUTE_B_DATE = DateTime.Now;
                }
                if (isComplted)
                {
                    process.EXECUTE_E_DATE = DateTime.Now;
                }
            }
            else
            {
                process.EXECUTE_E_DATE = null;
                if (isComplted)
                {
                    process.EXECUTE_B_DATE = null;
                    process.EXECUTE_BY = default;
                }
            }
            if (!isCreate&&this.isAutoCommit)
            {
                repo.Update(process);
            }
        }

        /// <summary>
        /// SKU owner: the given one, else the owner's configured SKU owner, else the owner id
        /// itself; owner A configured with SKU owner B gives B. Serial control falls back to the
        /// owner's setting; mode, type and a missing or MinValue move date get fixed defaults.
        /// </summary>
        private void SetDefault(InvMoveEditDTO invMove)
        {
            var owner = ownerInfo.GetOwner(invMove.OWNER_ID, false);
            if (string.IsNullOrEmpty(invMove.SKU_OWNER_ID))
            {
                if (owner == null || string.IsNullOrEmpty(owner.SKU_OWNER_ID))
                {
                    invMove.SKU_OWNER_ID = invMove.OWNER_ID;
                }
                else
                {
                    invMove.SKU_OWNER_ID = owner.SKU_OWNER_ID;
                }
            }
            invMove.SERIAL_CONTROL = !string.IsNullOrEmpty(invMove.SERIAL_CONTROL) ? invMove.SERIAL_CONTROL : owner?.SERIAL_CONTROL;
            if (string.IsNullOrEmpty(invMove.MOVE_MODE_SC))
            {
                invMove.MOVE_MODE_SC = "OrderMove";
            }
            if (string.IsNullOrEmpty(invMove.MOVE_TYPE_SC))
            {
                invMove.MOVE_TYPE_SC = "Normal";
            }
            if (null == invMove.MOVE_DATE || invMove.MOVE_DATE == DateTime.MinValue)
            {
                invMove.MOVE_DATE = DateTime.Now;
            }
        }
        /// <summary>
        /// 设置默认
        /// </summary>
        /// <param name="invMoveDetails"></param>
        protected virtual void SetDefault(List<InvMoveDetailEditDTO> invMoveDetails)
        {
            foreach (var detail in invMoveDetails)
            {
                if (string.IsNullOrEmpty(detail.SKU_OWNER_ID))
                {
                    detail.SKU_OWNER_ID = this.order.SKU_OWNER_ID;
                }
                // An empty target location copies the source location unless the options allow a
                // null target at creation; target LPN and case always copy their sources when
                // empty.
                if (string.IsNullOrEmpty(detail.TO_LOC))
                {
                    bool isCreateAllowToLocNull = this.options?.IsCreateAllowToLocNull == true;
                    if (isCreateAllowToLocNull == false)
                    {
                        detail.TO_LOC = detail.LOC;
                    }
                }
                if (string.IsNullOrEmpty(detail.TO_LPN_ID))
                {
                    detail.TO_LPN_ID = detail.LPN_ID;
                }
                if (string.IsNullOrEmpty(detail.TO_CASE_ID))
                {
                    detail.TO_CASE_ID = detail.CASE_ID;
                }

                // The SKU is read under the header's SKU owner and has to exist, which
                // CheckSkuExists has already ensured in CreateDetails.
                var sku = ownerInfo.GetSku(this.order.SKU_OWNER_ID, detail.SKU_ID, false);
                if (string.IsNullOrEmpty(detail.PACK_ID))
                {
                    detail.PACK_ID = sku.PACK_ID;
                }
                if (string.IsNullOrEmpty(detail.SKU_NAME))
                {
                    detail.SKU_NAME = sku.SKU_NAME;
                }
                // Totals are derived only when exactly zero: per-unit value times move quantity,
                // so gross weight 2.5 and quantity 4 give 10.
                if (detail.TOTAL_GROSS_WGT == 0)
                {
                    detail.TOTAL_GROSS_WGT = sku.GROSS_WGT.GetValueOrDefault() * detail.MOVE_QTY.GetValueOrDefault();
                }
                if (detail.TOTAL_NET_WGT == 0)
                {
                    detail.TOTAL_NET_WGT = sku.NET_WGT.GetValueOrDefault() * detail.MOVE_QTY.GetValueOrDefault();
                }
                if (detail.TOTAL_VOLUME == 0)
                {
                    detail.TOTAL_VOLUME = sku.VOLUME.GetValueOrDefault() * detail.MOVE_QTY.GetValueOrDefault();
                }
            }                      
        }


        /// <summary>
        /// Every operation is logged here as successful for the MOVE module under the move id; each
        /// step writes it before its Commit.
        /// </summary>
        private void Operation(OperationLog.Operation operation)
        {
            this.operationLog.Log(new OperationInfo()
            {
                BussnessId = order.MOVE_ID,
                Operation = operation,
                OperationModule = OperationModule.MOVE,
                Status = OperationStatus.Success
            });
        }

        private void CheckExist()
        {
            if (order == null)
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00014"));
            }
        }

        private Dictionary<vinventory, decimal> UsedInvs
        {
            get
            {
                if (this.usedInvs == null)
                {
                    this.usedInvs = new Dictionary<vinventory, decimal>();
                }
                return this.usedInvs;
            }
        }

        /// <summary>
        /// 获取被占用后可执行的库存（可用）
        /// </summary>
        /// <param name="inv"></param>
        /// <returns></returns>
        public decimal GetAvailableQty(vinventory inv)
        {
            // Returns the ledger value once a row has been reduced, else the row's own available
            // quantity; a row with 10 reduced by 4 returns 6.
            if (!this.UsedInvs.ContainsKey(inv))
            {
                return inv.AVAILABLE_QTY.GetValueOrDefault();
            }
            return this.UsedInvs[inv];
        }

        /// <summary>
        /// The first reduction seeds the ledger with the row's available quantity, and later
        /// reductions subtract from that.
        /// </summary>
        private void ReduceAvailableQty(vinventory inv, decimal qty)
        {
            if (!this.UsedInvs.ContainsKey(inv))
            {
                this.UsedInvs.Add(inv, inv.AVAILABLE_QTY.GetValueOrDefault());
            }
            this.UsedInvs[inv] -= qty;
        }

        /// <summary>
        /// Merges details that point at the same inventory row into the first of them, summing qty
        /// and writing the sum to its first source row's usable quantity; unionCustomized sees that
        /// detail and the whole group before the sum is written. Details of 3 and 4 on one row
        /// become one detail of 7. The merge runs only when the list is as long as the relations
        /// this instance has recorded, else the list comes back unchanged, so GenerateDetailByInvs
        /// must have run first.
        /// </summary>
        public List<InvMoveDetailDTO> UnionDetailByInv(List<InvMoveDetailDTO> details, Action<InvMoveDetailDTO, List<InvMoveDetailDTO>> unionCustomized = null)
        {
            if (details.Count != detailInvRelations.Count)
            {
                return details;
            }
            var unionDetails = detailInvRelations.GroupBy(n => n.Value).Select(n =>
            {
                var detail = n.First().Key;
                unionCustomized?.Invoke(detail, n.Select(m => m.Key).ToList());
                detail.qty = n.Sum(m => m.Key.qty);
                detail.invList.First().USABLE_QTY = detail.qty;
                return detail;
            }).ToList();
            return unionDetails;
        }

        /// <summary>
        /// 通过库存生成库存移动单的明细数据（拆分数据时使用）
        /// </summary>
        /// <param name="invmove"></param>
        /// <param name="invs"></param>
        /// <returns></returns>
        public List<InvMoveDetailDTO> GenerateDetailByInvs(InvMoveDTO invmove, List<vinventory> invs, InvKey toInvInfo, decimal? moveQty = null, UDFSettingDTO udf = null)
        {
            if (this.detailInvRelations == null)
            {
                this.detailInvRelations = new Dictionary<InvMoveDetailDTO, vinventory>();
            }
            // Rows are grouped by SKU, LOC, LPN, LOT and case and ordered by SKU. Each group
            // becomes one detail whose quantity is the group's remaining ledger quantity, and the
            // group's first row stands for it in detailInvRelations.
            var details = invs.GroupBy(m => new { m.SKU_ID, m.LOC, m.LPN_ID, m.LOT, m.CASE_ID }).OrderBy(n => n.Key.SKU_ID).Select(n =>
             {
                 var inv = n.First();
                 var q = n.Sum(m => this.GetAvailableQty(m));
                 //库存移动单明细指向多个库存，扩展开来用作结构表达更加清晰
                 var unionDetail = new InvMoveDetailDTO()
                 {
                     skuid = inv.SKU_ID,
                     tolpnid = toInvInfo?.LPN_ID,
                     tocaseid = toInvInfo?.CASE_ID,
                     toloc = toInvInfo?.LOC,
                     qty = q,
                     UDF = udf,
                     invList = new List<SCM.WMS7.DTO.Query.InvQueryDTO>()
                    {
                        new SCM.WMS7.DTO.Query.InvQueryDTO()
                        {
                            OWNER_ID=invmove.ownerid,
                            SKU_ID=inv.SKU_ID,
                            USABLE_QTY=q, LOC=inv.LOC, LPN_ID=inv.LPN_ID, CASE_ID=inv.CASE_ID, LOT=inv.LOT
                        },
                    }
                 };
                 this.detailInvRelations.Add(unionDetail, inv);
                 return unionDetail;
             }).ToList();
            // With moveQty the details are trimmed greedily to that total: 7 over details of 5 and
            // 4 gives 5 and 2, and the two rows' ledger entries drop by 5 and 2. Zero-quantity
            // details are skipped. A zero moveQty throws, and so does stock below the request,
            // with the request and the raw AVAILABLE_QTY sum in the message. Without moveQty
            // nothing is taken from the ledger.
            if (moveQty.HasValue)
            {
                var splitQty = moveQty.Value;
                if (splitQty == 0)
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00017"));
                }
                var newDetails = new List<InvMoveDetailDTO>();
                foreach (var detail in details)
                {
                    if (detail.qty == 0)
                    {
                        continue;
                    }
                    var useQty = Math.Min(splitQty, detail.qty);
                    detail.qty = useQty;
                    detail.invList[0].USABLE_QTY = useQty;
                    splitQty -= useQty;
                    newDetails.Add(detail);
                    this.ReduceAvailableQty(this.detailInvRelations[detail], useQty);
                    if (splitQty == 0)
                    {
                        break;
                    }
                }
                if (splitQty > 0)
                {
                    throw new BusinessException(string.Format(C.R("InvMoveServiceNew_00018"), moveQty, invs.Sum(n => n.AVAILABLE_QTY)));
                }
                details = newDetails;
            }
            return details;
        }

        /// <summary>
        /// 从库存生成库存移动单
        /// </summary>
        /// <param name="invmove"></param>
        /// <param name="invs"></param>
        /// <returns></returns>
        public Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>> GenerateByInvs(InvMoveDTO invmove, List<vinventory> invs, InvKey toInvInfo, UDFSettingDTO udf = null, decimal? moveQty = null)
        {
            // The requested quantity is applied while building the details, and udf is passed to
            // Generate only.
            var details = this.GenerateDetailByInvs(invmove, invs, toInvInfo, moveQty);
            return this.Generate(invmove, details, udf);
        }

        /// <summary>
        /// Preset stock rows that GeneratePicks filters instead of querying the database.
        /// </summary>
        public void SetInvMoveInvs(List<vinventory> invs)
        {
            this.invs = invs;
        }

        public void SetOptions(InvMoveOptions options)
        {
            this.options = options;
        }

        public void SetAutoCommit(bool isAutoCommit)
        {
            this.isAutoCommit = isAutoCommit;
        }

        /// <summary>
        /// 补货生成库存移动单
        /// </summary>
        /// <param name="rep"></param>
        /// <param name="udf"></param>
        /// <returns></returns>
        public Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>> GenerateByReplenishment(replenishment rep, UDFSettingDTO udf = null)
        {
            // Builds a one-line Replenishment move: the line asks for REP_TASK_QTY while its
            // source row offers REP_QTY, and the source key, lot attributes and dates come from
            // the replenishment's FROM_ fields and attributes.
            var invmove = new InvMoveDTO()
            {
                ownerid = rep.OWNER_ID,
                moveModeSc = "OrderMove",
                moveTypeSc = "Replenishment",
                moveReasonSc = "Optimize"
            };
            var details = new List<InvMoveDetailDTO>()
            {
                new InvMoveDetailDTO()
                {
                    skuid=rep.SKU_ID,
                    tolpnid=rep.TO_LPN_ID,
                    tocaseid=rep.TO_CASE_ID,
                    toloc=rep.TO_LOC,
                    qty=rep.REP_TASK_QTY.GetValueOrDefault(),
                    invList=new List<InvQueryDTO>()
                    {
                        new InvQueryDTO()
                        {
                            OWNER_ID=rep.OWNER_ID,
                            SKU_ID=rep.SKU_ID,
                            USABLE_QTY= rep.REP_QTY.GetValueOrDefault(),
                            LOC=rep.FROM_LOC,
                            LPN_ID=rep.FROM_LPN_ID,
                            CASE_ID=rep.FROM_CASE_ID,
                            LOT=rep.FROM_LOT,
                            LOT_ATTR01=rep.LOT_ATTR01,
                            LOT_ATTR02=rep.LOT_ATTR02, 
                            LOT_ATTR03=rep.LOT_ATTR03, 
                            LOT_ATTR04=rep.LOT_ATTR04, 
                            LOT_ATTR05=rep.LOT_ATTR05, 
                            LOT_ATTR06=rep.LOT_ATTR06, 
                            LOT_ATTR07=rep.LOT_ATTR07, 
                            LOT_ATTR08=rep.LOT_ATTR08, 
                            LOT_ATTR09=rep.LOT_ATTR09, 
                            LOT_ATTR10=rep.LOT_ATTR10, 
                            LOT_ATTR11=rep.LOT_ATTR11, 
                            LOT_ATTR12=rep.LOT_ATTR12, 
                            LOT_ATTR13=rep.LOT_ATTR13, 
                            LOT_ATTR14=rep.LOT_ATTR14, 
                            LOT_ATTR15=rep.LOT_ATTR15, 
                            LOT_ATTR16=rep.LOT_ATTR16, 
                            LOT_ATTR17=rep.LOT_ATTR17, 
                            LOT_ATTR18=rep.LOT_ATTR18, 
                            LOT_ATTR19=rep.LOT_ATTR19, 
                            LOT_ATTR20=rep.LOT_ATTR20, 
                            LOT_ATTR21=rep.LOT_ATTR21, 
                            LOT_ATTR22=rep.LOT_ATTR22, 
                            LOT_ATTR23=rep.LOT_ATTR23, 
                            LOT_ATTR24=rep.LOT_ATTR24, 
                            LOT_ATTR25=rep.LOT_ATTR25, 
                            LOT_ATTR26=rep.LOT_ATTR26, 
                            LOT_ATTR27=rep.LOT_ATTR27, 
                            LOT_ATTR28=rep.LOT_ATTR28, 
                            LOT_ATTR29=rep.LOT_ATTR29, 
                            LOT_ATTR30=rep.LOT_ATTR30,
                            FACTORY_CODE=rep.FACTORY_CODE, 
                            STORAGE_LOCATION=rep.STORAGE_LOCATION, 
                            SKU_PROPERTY=rep.SKU_PROPERTY, 
                            PRODUCE_DATE = rep.PRODUCE_DATE,
                            EXPIRE_DATE = rep.EXPIRE_DATE
                        }
                    }
                }
            };
            return this.Generate(invmove, details, udf);
        }

        /// <summary>
        /// 根据拣货单生产库存移动单（基于多个拣货单的）
        /// </summary>
        /// <param name="invmove"></param>
        /// <param name="pickMoves"></param>
        /// <param name="toLoc"></param>
        /// <param name="udf"></param>
        /// <returns></returns>
        public Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>> GenerateByPicks(InvMoveDTO invmove, Dictionary<shipping_pick_detail, decimal> pickMoves, string toLoc, UDFSettingDTO udf = null)
        {
            //同库存库存移动单明细会生成多个
            var details = pickMoves.Select(n => new InvMoveDetailDTO()
            {
                skuid = n.Key.SKU_ID,
                toloc = toLoc,
                qty = n.Value,
                invList = new List<InvQueryDTO>() {
                    new InvQueryDTO()
                    {
                        // The header owner wins over the pick's owner; each pick and quantity pair
                        // becomes its own line, with that quantity as both requested and usable.
                        OWNER_ID=invmove.ownerid??n.Key.OWNER_ID, SKU_OWNER_ID=n.Key.SKU_OWNER_ID, SKU_ID=n.Key.SKU_ID,
                        LOT=n.Key.LOT,
                        LOC=n.Key.LOC, LPN_ID=n.Key.LPN_ID,CASE_ID=n.Key.CASE_ID,
                        USABLE_QTY=n.Value}
                }
            }).ToList();
            return this.Generate(invmove, details, udf);
        }


        /// <summary>
        /// 根据拣货单生产库存移动单（基于多个拣货单的）
        /// </summary>
        /// <param name="invmove"></param>
        /// <param name="pickMoves"></param>
        /// <param name="udf"></param>
        /// <param name="dicLoc"></param>
        /// <param name="isAutoMatchInv"></param>
        /// <returns></returns>
        public Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>> GenerateByPicks(InvMoveDTO invmove, Dictionary<OutReviewDiseaseType, Dictionary<shipping_pick_detail, decimal>> pickMoves, UDFSettingDTO udf, Dictionary<OutReviewDiseaseType, string> dicLoc, bool isAutoMatchInv = false)
        {
            //同库存库存移动单明细会生成多个
            var details = new List<InvMoveDetailDTO>();
            foreach (var rs in pickMoves)
            {
                // Every disease type in pickMoves needs a target location in dicLoc, read by
                // indexer.
                var loc = dicLoc[rs.Key];
                details.AddRange(rs.Value.Select(n =>
                {
                    var detail = new InvMoveDetailDTO()
                    {
                        skuid = n.Key.SKU_ID,
                        toloc = loc,
                        qty = n.Value,
                        invList = new List<InvQueryDTO>() {
                        new InvQueryDTO()
                        {
                            OWNER_ID=invmove.ownerid, 
                            SKU_ID=n.Key.SKU_ID,
                            USABLE_QTY=n.Value,
                        }
                    }
                    };
                    // With isAutoMatchInv only owner and SKU are given, so the source stock is
                    // matched later; otherwise the pick's lot, location, LPN and case pin the
                    // source.
                    if (!isAutoMatchInv)
                    {
                        var invQueryModel = detail.invList.First();
                        invQueryModel.LOC = n.Key.LOC;
                        invQueryModel.LPN_ID = n.Key.LPN_ID;
                        invQueryModel.CASE_ID = n.Key.CASE_ID;
                        invQueryModel.LOT = n.Key.LOT;
                    }
                    return detail;
                }).ToList());
            }
            return this.Generate(invmove, details, udf);
        }

        /// <summary>
        /// Set before Details is first read; lines already cached are not reloaded.
        /// </summary>
        public void SetInvMoveDetailFilter(Expression<Func<inv_move_detail, bool>> filter)
        {
            this.detailFilter = filter;
        }


        public void SetInvMovePickDetailFilter(Expression<Func<inv_move_pick_detail, bool>> filter)
        {
            this.pickFilter = filter;
        }

        /// <summary>
        /// Shares the picks field with Picks and SetProcessData, so after SetProcessData it returns
        /// those rows; otherwise it loads every pick of the order, whatever its status, through
        /// GetPickDetails.
        /// </summary>
        public List<inv_move_pick_detail> PickDetails
        {
            get
            {
                if (this.picks == null)
                {
                    this.picks = GetPickDetails(this.order.MOVE_ID);
                }
                return picks;
            }
            private set
            {
                picks = value;
            }
        }


        /// <summary>
        /// 获取拣货明细
        /// </summary>
        /// <param name="moveId"></param>
        /// <returns></returns>
        public List<inv_move_pick_detail> GetPickDetails(string moveId, QueryModel query = null)
        {
            var details = repo.GetQueryableByQuery<inv_move_pick_detail>(n => n.MOVE_ID == moveId);
            if (this.pickFilter != null)
            {
                details = details.Where(this.pickFilter);
            }
            if (query != null)
            {
                details = details.Where(query);
            }
            return details.ToList();
        }

        /// <summary>
        /// IsIgnoreMoveStatus skips every check, Closed included. Otherwise a Closed order is
        /// refused, and a non-empty list must contain the current status; called with no statuses
        /// it accepts any status but Closed.
        /// </summary>
        public void CheckOrderStatus(params int[] status)
        {
            if (this.options != null)
            {
                if (this.options.IsIgnoreMoveStatus)
                {
                    return;
                }
            }

            if (order.MOVE_STATUS_SC.Equals(InvMoveStatus.Closed))
            {
                throw new BusinessException(string.Format(C.R("Inv_000136"), _sysCode.GetDetailName(CommonStatus.Closed.ToString())));
            }
            if (status.Length != 0 && !status.Contains(order.MOVE_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Inv_000140"), string.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// Same rule for one line, with no option to skip it.
        /// </summary>
        public void CheckOrderDetailStatus(inv_move_detail detail, params int[] status)
        {
            if (detail.MOVE_STATUS_SC.Equals(InvMoveStatus.Closed))
            {
                throw new BusinessException(string.Format(C.R("Inv_000136"), _sysCode.GetDetailName(CommonStatus.Closed.ToString())));
            }
            if (status.Length != 0 && !status.Contains(detail.MOVE_STATUS_SC))
            {
                throw new BusinessException(C.R($"明细状态必须是" + string.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// A replenishment move still referenced by a replenishment row cannot have its allocation
        /// cancelled.
        /// </summary>
        private void CheckAllowedMoveCancelAllocate()
        {
            if (this.order.MOVE_TYPE_SC == "Replenishment")
            {
                var hasReplenishment = this.repo.GetQueryableByQuery<replenishment>(r => r.MOVE_ID == this.order.MOVE_ID).Any();
                if (hasReplenishment)
                {
                    throw new BusinessException(C.R("Inv_000088"));
                }
            }
        }


        /// <summary>
        /// 批量修改库存移动单明细的目的库位
        /// </summary>
        /// <param name="moveId"></param>
        /// <param name="lineIds"></param>
        /// <param name="toLoc"></param>
        public void BatchUpdateDetailToLoc(string moveId, List<decimal> lineIds, string toLoc)
        {
            // All selected lines must still be New; one line in another status refuses the whole
            // batch.
            var any = repo.GetQueryableByQuery<inv_move_detail>(x => x.MOVE_ID == moveId && lineIds.Contains(x.LINE_ID) && x.MOVE_STATUS_SC != InvMoveStatus.New).Any();
            if (any)
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00019"));
            }

            var queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem() { Field = "MOVE_ID", Method = QueryMethod.Equal, Value = moveId });
            queryModel.Items.Add(new ConditionItem() { Field = "LINE_ID", Method = QueryMethod.Contains, Value = lineIds });

            // The new target is written by one batch update on the matching database rows; the
            // cached Details keep their old values.
            unitofWorkWrap.BatchUpdate<inv_move_detail>(queryModel, n => new inv_move_detail() { TO_LOC = toLoc });
            unitofWorkWrap.Commit();

        }

        /// <summary>
        /// Splitting needs every row free of held stock, that is, inventory quantity equal to
        /// available quantity.
        /// </summary>
        private void CheckCanSplit(List<vinventory_std> mvDetailVirtuals)
        {
            if (mvDetailVirtuals.Any(p => p.INV_QTY != p.AVAILABLE_QTY))
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00020"));
            }
        }

        /// <summary>
        /// Refuses a quantity above what is available; tips names the field in the message.
        /// </summary>
        private void CheckQty(decimal qty, decimal availableQty, string tips)
        {
            if (qty > availableQty)
            {
                throw new BusinessException(StringExtensions.FormatStr(C.R("InvMoveServiceNew_00021"), new object[] { tips, qty, tips, availableQty }));
            }
        }

        /// <summary>
        /// Spreads splitQty over the rows in order: 8 over rows with 5 and 6 available gives lines
        /// of 5 and 3, and later rows are not used. Each line targets its own source location and
        /// case and gets the given target LPN.
        /// </summary>
        private List<InvMoveDetailEditDTO> OrganizationInvMoveDetails(string ownerId, string skuId, string toLpnId, decimal splitQty, List<vinventory_std> invList)
        {
            var invMoveDetails = new List<InvMoveDetailEditDTO>();
            var leftQty = splitQty;
            foreach (var item in invList)
            {
                var detail = new InvMoveDetailEditDTO();
                WmsAutoMapper.Mapper.Map(item, detail);
                var moveQty = Math.Min(leftQty, item.AVAILABLE_QTY.Value);
                detail.MOVE_QTY = moveQty;
                detail.TO_LPN_ID = toLpnId;
                detail.TO_CASE_ID = item.CASE_ID;
                detail.TO_LOC = item.LOC;
                invMoveDetails.Add(detail);

                leftQty = CommonMethod.GetDecReduce(leftQty, moveQty);
                if (leftQty <= 0)
                {
                    break;
                }
            }
            return invMoveDetails;
        }


        /// <summary>
        /// Rebuilds quantities and statuses from the picks: lines first, then the header's
        /// confirmed total, the step dates and the header status from those dates. No Update or
        /// Commit is called here.
        /// </summary>
        public void Repair()
        {
            CheckExist();

            RepairDetail();
            RepireOrder();
        }

        private void RepairDetail()
        {
            // Picks are grouped by line; PickDetails returns rows set with SetProcessData if
            // present, else every pick of the order.
            var allPicks = this.PickDetails.GroupBy(n => n.LINE_ID).ToDictionary(n => n.Key, n => n.ToArray());
            foreach (var detail in this.Details)
            {
                this.RepairDetailQty(detail, allPicks);
                RepairDetailStatus(detail);
            }
        }

        private void RepairDetailQty(inv_move_detail detail, Dictionary<decimal, inv_move_pick_detail[]> allPicks)
        {
            allPicks.TryGetValue(detail.LINE_ID, out var curPicks);
            if (curPicks == null)
            {
                curPicks = new inv_move_pick_detail[0];
            }

            // New picks count as allocated and every other pick as confirmed: picks New 4 and
            // Confirmed 6 on a line of 10 give allocated 4 and confirmed 6.
            detail.MOVE_ALLOCATED_QTY = curPicks.Where(n => n.MOVE_STATUS_SC == InvMoveStatus.New).Sum(n => n.MOVE_QTY.GetValueOrDefault());
            detail.MOVE_CONFIRM_QTY = curPicks.Where(n => n.MOVE_STATUS_SC != InvMoveStatus.New).Sum(n => n.MOVE_QTY.GetValueOrDefault());
        }

        /// <summary>
        /// Closed lines keep their status. Nothing picked gives New; no confirmation gives
        /// PartAllocated below the move quantity, else Allocated. With confirmation, any remaining
        /// allocation or shortfall gives PartConfirmed, else Confirmed: allocated 4 and confirmed 6
        /// of 10 give PartConfirmed, confirmed 10 alone gives Confirmed.
        /// </summary>
        private void RepairDetailStatus(inv_move_detail detail)
        {
            if (detail.MOVE_STATUS_SC == InvMoveStatus.Closed)
            {
                return;
            }
            if (detail.MOVE_ALLOCATED_QTY == 0 && detail.MOVE_CONFIRM_QTY == 0)
            {
                detail.MOVE_STATUS_SC = InvMoveStatus.New;
                return;
            }
            if (detail.MOVE_CONFIRM_QTY == 0)
            {
                detail.MOVE_STATUS_SC = detail.MOVE_ALLOCATED_QTY < detail.MOVE_QTY ? InvMoveStatus.PartAllocated : InvMoveStatus.Allocated;
                return;
            }
            detail.MOVE_STATUS_SC = detail.MOVE_ALLOCATED_QTY > 0 || detail.MOVE_CONFIRM_QTY < detail.MOVE_QTY ? InvMoveStatus.PartConfirmed : InvMoveStatus.Confirmed;
        }

        private void RepireOrder()
        {
            RepireOrderQty();
            RepireProcess();
            RepireOrderStatus();
        }

        private void RepireOrderQty()
        {
            this.order.TOTAL_CONFIRM_QTY = this.Details.Sum(n => n.MOVE_CONFIRM_QTY.GetValueOrDefault());
        }

        /// <summary>
        /// Only the Allocated and Confirmed step rows are rebuilt; other steps keep their dates.
        /// </summary>
        private void RepireProcess()
        {
            var dealProcessStatus = new int[] { InvMoveStatus.Allocated, InvMoveStatus.Confirmed };
            foreach (var item in this.Process.Where(n => dealProcessStatus.Contains(n.STATUS)))
            {
                if (item.STATUS == InvMoveStatus.Allocated)
                {
                    RepireAllocateProcess(item);
                }
                else
                {
                    RepireConfirmProcess(item);
                }
            }
        }

        /// <summary>
        /// Dates are cleared and set again from the lines, keeping an existing date where it still
        /// applies, else the current time. The allocate step has begun when any line has allocated
        /// or confirmed quantity and is finished when no line has quantity left unallocated; lines
        /// of 10 fully allocated and 5 with 2 allocated give begun but not finished.
        /// </summary>
        private void RepireAllocateProcess(inv_move_status process)
        {
            var b = process.EXECUTE_B_DATE;
            var e = process.EXECUTE_E_DATE;
            process.EXECUTE_B_DATE = null;
            process.EXECUTE_E_DATE = null;
            if (this.Details.Any(n => n.MOVE_ALLOCATED_QTY > 0 || n.MOVE_CONFIRM_QTY > 0))
            {
                process.EXECUTE_B_DATE = b ?? DateTime.Now;
                if (!this.Details.Any(n => n.MOVE_QTY > n.MOVE_ALLOCATED_QTY + n.MOVE_CONFIRM_QTY))
                {
                    process.EXECUTE_E_DATE = e ?? DateTime.Now;
                }
            }
        }

        /// <summary>
        /// The confirm step has begun when anything is confirmed and is finished only when nothing
        /// is still allocated and every line is fully confirmed.
        /// </summary>
        private void RepireConfirmProcess(inv_move_status process)
        {
            var b = process.EXECUTE_B_DATE;
            var e = process.EXECUTE_E_DATE;
            process.EXECUTE_B_DATE = null;
            process.EXECUTE_E_DATE = null;
            if (this.Details.Any(n => n.MOVE_CONFIRM_QTY > 0))
            {
                process.EXECUTE_B_DATE = b ?? DateTime.Now;
                if (!this.Details.Any(n => n.MOVE_ALLOCATED_QTY > 0 || n.MOVE_QTY > n.MOVE_CONFIRM_QTY))
                {
                    process.EXECUTE_E_DATE = e ?? DateTime.Now;
                }
            }
        }

        /// <summary>
        /// A Closed header is left alone. Otherwise the status follows the step dates in priority:
        /// confirm finished, confirm begun, allocate finished, allocate begun, else New; both step
        /// rows must exist.
        /// </summary>
        private void RepireOrderStatus()
        {
            if (this.order.MOVE_STATUS_SC == InvMoveStatus.Closed)
            {
                return;
            }
            var dealProcessStatus = new int[] { InvMoveStatus.Allocated, InvMoveStatus.Confirmed };
            var allocatedStatus = this.Process.First(n => n.STATUS == InvMoveStatus.Allocated);
            var confirmStatus = this.Process.First(n => n.STATUS == InvMoveStatus.Confirmed);

            //确认已完成
            if (confirmStatus.EXECUTE_E_DATE != null)
            {
                this.order.MOVE_STATUS_SC = InvMoveStatus.Confirmed;
            }
            else if (confirmStatus.EXECUTE_B_DATE != null)
            {
                this.order.MOVE_STATUS_SC = InvMoveStatus.PartConfirmed;
            }
            else if (allocatedStatus.EXECUTE_E_DATE != null)
            {
                this.order.MOVE_STATUS_SC = InvMoveStatus.Allocated;
            }
            else if (allocatedStatus.EXECUTE_B_DATE != null)
            {
                this.order.MOVE_STATUS_SC = InvMoveStatus.PartAllocated;
            }
            else
            {
                this.order.MOVE_STATUS_SC = InvMoveStatus.New;
            }
        }

        /// <summary>
        /// 检查
        /// </summary>
        public void CheckDetailExist(decimal lineId)
        {
            // Looks in the cached Details, so a detailFilter can make an existing line look
            // missing.
            if (this.Details.FirstOrDefault(x => x.LINE_ID == lineId) == null)
            {
                throw new BusinessException(string.Format(C.R("库存移动单:[{0}],明细:[{1}]不存在或已删除"), this.invMoveId, lineId));
            }
        }

        /// <summary>
        /// 删除明细
        /// </summary>
        /// <param name="lineId"></param>
        public void DeleteDetail(decimal lineId)
        {
            // The order may be New, PartAllocated or PartConfirmed, but the line itself must be
            // New. The row also leaves the cache and its totals are taken off the header.
            CheckExist();
            CheckOrderStatus(InvMoveStatus.New, InvMoveStatus.PartAllocated, InvMoveStatus.PartConfirmed);
            CheckDetailExist(lineId);

            var detail = this.Details.FirstOrDefault(x => x.LINE_ID == lineId);
            CheckOrderDetailStatus(detail, InvMoveStatus.New);

            unitofWorkWrap.Delete(detail);
            this.Details.Remove(detail);
            Operation(OperationLog.Operation.DeleteDetail);
            this.UpdateOrderInfo(detail, true);
            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// Removes the serial lines of one line id, possibly none, and commits.
        /// </summary>
        public void DeleteSerialDetail(decimal lineId)
        {
            //序列号可有可无
            var serailDetails = this.SerialDetails.Where(x => x.LINE_ID == lineId).ToList();
            unitofWorkWrap.Delete(serailDetails);
            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// After lines were removed the header status is recomputed; when it changed, the Allocated
        /// step is stamped finished and, for a new status of Confirmed, the Confirmed step too.
        /// Nothing is committed here.
        /// </summary>
        public void UpdateOrderStatusByDelete()
        {
            var st = this.GetOrderStatus();
            if (this.order.MOVE_STATUS_SC == st)
            {
                return;
            }
            this.order.MOVE_STATUS_SC = st;
            this.AutoFillModelData(this.order);
            UpdateStatus(InvMoveStatus.Allocated, true, false);
            if (st == InvMoveStatus.Confirmed)
            {
                UpdateStatus(InvMoveStatus.Confirmed, true, false);
            }
        }

        /// <summary>
        /// Only New orders can be closed; all lines and the header become Closed and the Closed
        /// step row is stamped finished.
        /// </summary>
        public void Close()
        {
            var step = InvMoveStatus.Closed;
            CheckExist();
            this.CheckOrderStatus(InvMoveStatus.New);
            foreach (var detail in this.Details)
            {
                detail.MOVE_STATUS_SC = InvMoveStatus.Closed;
                this.AutoFillModelData(detail);
            }
            order.MOVE_STATUS_SC = InvMoveStatus.Closed;
            this.AutoFillModelData(this.order);
            UpdateStatus(step, true, false);
            Operation(OperationLog.Operation.Close);
            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// Only in gray-box mode: each pick is resolved with its owner, SKU and source lot, LPN and
        /// case at the target location; TO_LOC becomes the system virtual location and the physical
        /// one is kept beside it.
        /// </summary>
        private void CalcPhysicsActualLoc(List<inv_move_pick_detail> picks)
        {
            if (options == null || !options.IsSupportGrayBoxMode)
            {
                return;
            }
            var handler = this.unity.Resolve<IGrayBoxModeLocManager>();
            foreach (var d in picks)
            {
                handler.Initialize(d.OWNER_ID, d.SKU_ID, new InvKeyDTO(d.LOT, d.TO_LOC, d.LPN_ID, d.CASE_ID));
                var toLocn = handler.CalcPhysicsActualLoc(d.TO_LOC);
                d.TO_LOC = toLocn.SYSTEM_VIRTUAL_LOC;
                d.PHYSICS_ACTUAL_TO_LOC = toLocn.PHYSICS_ACTUAL_LOC;
            }
        }

        /// <summary>
        /// 转换物理库位
        /// </summary>
        /// <param name="dtos"></param>
        public void CalcPhysicsActualLoc(List<InvMoveDetailEditDTO> dtos)
        {
            // Maps both source and target locations of the new lines, using the header owner when
            // a line has none; this runs whatever the gray-box option says.
            var handler = this.unity.Resolve<IGrayBoxModeLocManager>();
            foreach (var dto in dtos)
            {
                handler.Initialize(dto.OWNER_ID ?? this.order.OWNER_ID, dto.SKU_ID, new InvKeyDTO(dto.LOT, dto.LOC, dto.LPN_ID, dto.CASE_ID));
                var dLoc = handler.CalcPhysicsActualLoc(dto.LOC);
                var dToLoc = handler.CalcPhysicsActualLoc(dto.TO_LOC);
                dto.LOC = dLoc.SYSTEM_VIRTUAL_LOC;
                dto.PHYSICS_ACTUAL_LOC = dLoc.PHYSICS_ACTUAL_LOC;
                dto.TO_LOC = dToLoc.SYSTEM_VIRTUAL_LOC;
                dto.PHYSICS_ACTUAL_TO_LOC = dToLoc.PHYSICS_ACTUAL_LOC;
            }
        }

        /// <summary>
        /// Collaborators are resolved from the work context once; auto-commit starts on, and the
        /// status names come from the MOVE_STATUS code set while GenerateStatus reads
        /// INV_MOVE_STATUS.
        /// </summary>
        public InvMoveServiceNew(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = this.unity.Resolve<WMSCrudRepository>();
            this.unitofWork = this.unity.Resolve<UnitOfWork<scmwmsContext>>();
            this.unitofWorkWrap = this.unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.ownerInfo = this.unity.Resolve<CacheOwnerInfo>();
            this.isAutoCommit = true;
            this._sysCode = new SysCodeSetting(SysCodeSetting.MOVE_STATUS, this.unity);
            _invfunction = this.unity.Resolve<InvFunction>();
            operationLog = this.unity.Resolve<IOperationLogProcessor>();
        }

        /// <summary>
        /// Asks for one suggested location for the first line's SKU, LPN and case, sized by all
        /// lines together: lines of 3 and 7 with unit volume 0.2 and gross weight 1.5 give quantity
        /// 10, volume 2 and weight 15. Returns null for a missing owner or no lines, and throws
        /// when the SKU is unknown or nothing is suggested.
        /// </summary>
        public string GetInvMoveSuggestLocs(InvMoveEditDTO data)
        {
            if (string.IsNullOrWhiteSpace(data?.OWNER_ID) || data?.DETAILS == null || !data.DETAILS.Any())
            {
                return null;
            }
            IInvMoveService invMoveService = this.unity.Resolve<IInvMoveService>();
            CacheOwnerInfo ownerInfo = this.unity.Resolve<CacheOwnerInfo>();
            // The SKU owner falls back to the owner id here, without the owner's configured SKU
            // owner that SetDefault would use.
            data.SKU_OWNER_ID = string.IsNullOrWhiteSpace(data.SKU_OWNER_ID) ? data.OWNER_ID : data.SKU_OWNER_ID;
            InvMoveDetailEditDTO detail = data.DETAILS.First();
            var suggestLocRequestDTO = new SuggestLocRequestDTO()
            {
                SkuOwnerId = data.SKU_OWNER_ID,
                OwnerId = data.OWNER_ID,
                SkuId = detail.SKU_ID,
                LpnId = detail.LPN_ID,
                CaseId = detail.CASE_ID,
                Qty = data.DETAILS.Sum(m => m.MOVE_QTY.GetValueOrDefault())
            };

            var dimensionDTO = new DimensionDTO();
            var sku = ownerInfo.GetSku(data.SKU_OWNER_ID, detail.SKU_ID, false);
            if (sku == null)
            {
                throw new BusinessException(StringExtensions.FormatStr(C.R("InvMoveServiceNew_00002"), data.OWNER_ID, detail.SKU_ID));
            }
            dimensionDTO.Volume = sku.VOLUME.GetValueOrDefault() * suggestLocRequestDTO.Qty;
            dimensionDTO.Weight = sku.GROSS_WGT.GetValueOrDefault() * suggestLocRequestDTO.Qty;
            dimensionDTO.Count = suggestLocRequestDTO.Qty;
            suggestLocRequestDTO.PutInDimension = dimensionDTO;
            var responseDTO = invMoveService.CalcSuggestLocIds(suggestLocRequestDTO, new SuggestLocOptions() { SuggestLocQty = 1 });
            if (responseDTO == null || responseDTO.LocIds == null || !responseDTO.LocIds.Any())
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00003"));
            }
            return responseDTO.LocIds.First();
        }

        /// <summary>
        /// 创建移库单明细
        /// </summary>
        public virtual void CreateDetails(List<InvMoveDetailEditDTO> dtos)
        {
            // Adds lines to the loaded order: checks and cache registration first (quantities,
            // required keys, owner consistency, SKUs, packs, locations), then defaults and
            // location mapping, then line ids, new rows, header totals, the operation log, insert
            // and commit. For an order created here the new lines replace Details; otherwise they
            // are appended.
            var packService = this.unity.Resolve<ISkuPackService>();
            var locCache = this.unity.Resolve<CacheLocationData>();

            // Change detection is switched off for the whole run and not switched back on here.
            unitofWorkWrap.DisableDetect();

            #region  检查
            CheckExist();
            CheckMoveQty(dtos);
            #region  必填项检查
            CheckRequired(dtos);
            #endregion

            CheckDataConsistence(dtos);

            var locIds = dtos.Select(i => i.LOC).ToList().RemoveNull().Distinct().ToList();
            // Target ids are collected before SetDefault, so targets that SetDefault copies from
            // the source location are not in the list CheckToLocExists checks.
            var toLocIds = dtos.Select(i => i.TO_LOC).ToList().RemoveNull().Distinct().ToList();

            var skuIds = dtos.Select(n => n.SKU_ID).Distinct().ToList();
            var packIds = dtos.Where(n => !string.IsNullOrEmpty(n.PACK_ID)).Select(n => n.PACK_ID).Distinct().ToList();
            //批量缓存Pack数据
            packService.Register2(packIds);

            ownerInfo.AddSkus(order.SKU_OWNER_ID, skuIds.ToArray());
            CheckSkuExists(skuIds);
            CheckPackExists(packIds);

            // Source and target locations are registered in one batch before the lookups that
            // follow.
            locCache.RegisterIds(locIds.Union(toLocIds).ToList());

            SetDefault(dtos);

            CheckToLocExists(toLocIds);
            CalcPhysicsActualLoc(dtos);
            #endregion

            if (!isCreate)
            {
                MaxLineId = repo.GetQueryableByQuery<inv_move_detail>(q => q.MOVE_ID == order.MOVE_ID).Select(n => n.LINE_ID).OrderByDescending(n => n).FirstOrDefault();
            }

            List<inv_move_detail> addList = new List<inv_move_detail>();
            foreach (var input in dtos)
            {
                var s = BuildDetail(input);
                // The new line id is written back to the input DTO so the caller can match its
                // rows to the saved lines.
                input.LINE_ID = s.LINE_ID;
                addList.Add(s);
            }

            if (isCreate)
            {
                Details = addList;
            }
            else
            {
                Details.AddRange(addList);
            }

            foreach (var detail in addList)
            {
                order.TOTAL_GROSS_WGT += detail.TOTAL_GROSS_WGT;
                order.TOTAL_NET_WGT += detail.TOTAL_NET_WGT;
                order.TOTAL_VOLUME += detail.TOTAL_VOLUME;
                order.TOTAL_MOVE_QTY += detail.MOVE_QTY;
            }




            // The header goes through repo.Update only for an order this instance created.
            if (isCreate)
            {
                repo.Update(order);
            }
            Operation(OperationLog.Operation.NewDetail);
            newDetails = addList;
            unitofWorkWrap.Insert(addList);
            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// Same mapping of source and target locations for line entities.
        /// </summary>
        public void CalcPhysicsActualLoc(List<inv_move_detail> detail)
        {
            var handler = this.unity.Resolve<IGrayBoxModeLocManager>();
            foreach (var d in detail)
            {
                handler.Initialize(d.OWNER_ID, d.SKU_ID, new InvKeyDTO(d.LOT, d.LOC, d.LPN_ID, d.CASE_ID));
                var locn = handler.CalcPhysicsActualLoc(d.LOC);
                var toLocn = handler.CalcPhysicsActualLoc(d.TO_LOC);
                d.LOC = locn.SYSTEM_VIRTUAL_LOC;
                d.PHYSICS_ACTUAL_LOC = locn.PHYSICS_ACTUAL_LOC;
                d.TO_LOC = toLocn.SYSTEM_VIRTUAL_LOC;
                d.PHYSICS_ACTUAL_TO_LOC = toLocn.PHYSICS_ACTUAL_LOC;
            }
        }

        private void SaveUdfData(InvMoveEditDTO dto)
        {
            unity.Resolve<UdfMethod>().SaveUdfData<inv_move, InvMoveEditDTO>(order, dto, unitofWork.DataContext);
        }

        /// <summary>
        /// The move order and lines built from the header and line information, as GenerateByLpn
        /// builds them.
        /// </summary>
        public Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>> Generate(InvMoveDTO invmove, List<InvMoveDetailDTO> details, UDFSettingDTO udf = null)
        {
            var processor = unity.Resolve<InvMoveProcessor>();
            processor.SetUdf(udf);
            processor.Init(invmove, details);
            return new Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>>(processor.OrderDTO, processor.DetailDTOs);
        }

        /// <summary>
        /// 生成移库单和移库单明细订单
        /// </summary>
        /// <param name="invmove">作业单表头信息</param>
        /// <param name="lpnSkuInfos">lpn明细列表</param>
        /// <param name="toInvInfo">目标库存信息</param>
        /// <param name="udf">自定义信息</param>
        /// <returns></returns>
        public Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>> GenerateByLpn(InvMoveDTO invmove, List<InvMoveLpnSkuInfoDTO> lpnSkuInfos, InvKey toInvInfo, UDFSettingDTO udf)
        {
            // One line per SKU entry of every LPN, sourced from that LPN and the entry's location;
            // a missing quantity counts as 0 for both requested and usable.
            var processor = unity.Resolve<InvMoveProcessor>();
            var details = lpnSkuInfos.SelectMany(m => m.SKU_INFO_LIST.Select(n => new InvMoveDetailDTO()
            {
                skuid = n.SKU_ID,
                tolpnid = toInvInfo?.LPN_ID,
                tocaseid = toInvInfo?.CASE_ID,
                toloc = toInvInfo?.LOC,
                qty = n.MOVE_QTY ?? 0,
                invList = new List<InvQueryDTO>() { new InvQueryDTO() {
                    OWNER_ID = invmove.ownerid,
                    SKU_ID = n.SKU_ID,
                    USABLE_QTY = n.MOVE_QTY ?? 0,
                    LOC = n.LOC,
                    LPN_ID = m.LPN_ID
                } }
            })).ToList();
            processor.SetUdf(udf);
            processor.Init(invmove, details);
            return new Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>>(processor.OrderDTO, processor.DetailDTOs);
        }

        private inv_move_detail BuildDetail(InvMoveDetailEditDTO detailDTO)
        {
            inv_move_detail detail = new inv_move_detail();
            WmsAutoMapper.Mapper.Map<InvMoveDetailEditDTO, inv_move_detail>(detailDTO, detail);
            detail.MOVE_ID = this.order.MOVE_ID;
            // GenerateLineId raises MaxLineId, so lines are numbered in input order.
            detail.LINE_ID = this.GenerateLineId(detailDTO);
            detail.MOVE_STATUS_SC = InvMoveStatus.New;
            detail.MOVE_ALLOCATED_QTY = 0;
            detail.MOVE_CONFIRM_QTY = 0;
            //处理PACK相关字段
            var skuPack = unity.Resolve<ISkuPackService>();
            skuPack.Init(detailDTO.PACK_ID);
            var pack = default(pack_detail);
            // Without a UOM the base (EA) pack is used, with one the pack for that UOM; when no
            // pack is found, UOM and pack quantity stay as mapped from the DTO.
            if (string.IsNullOrEmpty(detail.UOM_ID))
            {
                pack = skuPack.EAPack; 
            }
            else
            {
                pack = skuPack.GetPackByUom(detail.UOM_ID);
            }
            if (pack != null)
            {
                detail.UOM_ID = pack.UOM_ID;
                // EA_UOM_ID is set to the base (EA) UOM of the pack.
                detail.EA_UOM_ID = skuPack.EAPack?.UOM_ID ?? pack.UOM_ID;
                detail.PACK_QTY = pack.PACK_QTY;
            }
            AutoFillModelData(detail);
            return detail;
        }

        /// <summary>
        /// Every LPN must exist and be active (IS_ACTIVE Y); the first failing one stops the check.
        /// </summary>
        public void CheckToLpnExists(IEnumerable<string> lpnIds)
        {
            var lpnService = unity.Resolve<ILpnService>();
            foreach (var lpnId in lpnIds)
            {

                var lpn = lpnService.Get(lpnId);
                if (lpn == null)
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00012").FormatStr(C.R("LPN_ID"), lpnId));
                }
                else if (lpn.IS_ACTIVE != "Y")
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00013").FormatStr(C.R("LPN_ID"), lpnId));
                }
            }
        }

        /// <summary>
        /// The standard post event of the step for the picks processed (the move confirm event;
        /// other steps have none).
        /// </summary>
        private void SendEventLog(List<inv_move_pick_detail> processDatas, int step)
        {
            if (step != InvMoveStatus.Confirmed)
            {
                return;
            }
            var message = this.unity.Resolve<SCM.WMS7.Service.Tools.MessageTool>();
            message.RegisterStandardPostEventCode(SCM.WMS7.Service.Tools.StandardPostEventCode.INV_MOVE_CONFIRM);
            message.SaveStandardPostEventLog(processDatas, this.order.MOVE_ID);
        }

        /// <summary>
        /// The picks' target locations must exist and be active, unless the target the caller
        /// gave is the one the picks already had (isSameToLoc).
        /// </summary>
        private void CheckToLocValid(List<inv_move_pick_detail> processDatas, bool isSameToLoc)
        {
            if (isSameToLoc)
            {
                return;
            }
            CheckToLocExists(processDatas.Select(p => p.TO_LOC).Where(l => !string.IsNullOrEmpty(l)).Distinct().ToList());
        }

        /// <summary>
        /// The cache is registered per id and GetLocation then returns that id's location; missing
        /// or inactive locations are refused.
        /// </summary>
        public void CheckToLocExists(List<string> locIds)
        {
            var locationCache = unity.Resolve<CacheLocationData>();
            foreach (var locId in locIds)
            {
                locationCache.Register(locId);
                var location = locationCache.GetLocation();

                if (location == null)
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00012").FormatStr(C.R("LOC"), locId));
                }
                else if (location.IS_ACTIVE != "Y")
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00013").FormatStr(C.R("LOC"), locId));
                }
            }
        }

        /// <summary>
        /// Each pack id is loaded into the pack service in turn and must exist.
        /// </summary>
        private void CheckPackExists(List<string> packIds)
        {
            var skuPack = unity.Resolve<ISkuPackService>();
            foreach (var packId in packIds)
            {
                skuPack.Init(packId);
                if (!skuPack.HasPack)
                {
                    throw new BusinessException(C.R("InvMoveServiceNew_00012").FormatStr(C.R("PACK_ID"), packId));
                }
            }
        }

        /// <summary>
        /// 字段补充和校验
        /// </summary>
        /// <param name="entity"></param>
        private void AutoFillModelData<T>(T entity)
        {
            //补齐对象中的WH_ID
            CommonMethod.AutoFillWhId(entity, CommonMethod.GetWhGid(unity));
            //调用服务工厂补充相关ID资料
            var baseService = unity.Resolve<BaseService>();
            baseService.AutoFillModelData(entity);
        }

        /// <summary>
        /// Compound assignment raises and returns the new value: MaxLineId 5 returns 6 and stores
        /// 6.
        /// </summary>
        protected virtual decimal GenerateLineId(InvMoveDetailEditDTO detailDTO)
        {
            return this.MaxLineId += 1;
        }

        /// <summary>
        /// 检查当前步骤是否已经完成
        /// </summary>
        /// <param name="step"></param>
        private bool IsCompleted(int step)
        {
            // A step is done when the order status already equals it. Otherwise it is done when no
            // cached line has quantity left unallocated and, for an order not created here, no
            // other database line has either: move 10 with allocated 4 and confirmed 6 counts as
            // done, allocated 4 alone does not. In memory a null allocated or confirmed quantity
            // makes the sum null and the comparison false; the database query treats nulls as
            // zero.
            var completed = false;
            if (order.MOVE_STATUS_SC == step)
            {
                completed = true;
            }
            else
            {
                var noComplete = false;

                if (Details.Any(n => n.MOVE_QTY > (n.MOVE_ALLOCATED_QTY + n.MOVE_CONFIRM_QTY)))
                {
                    noComplete = true;
                }

                if(noComplete == false && isCreate == false)
                {
                    var lineIds = Details.Select(n => n.LINE_ID).ToArray();
                    if(repo.GetQueryableByQuery<inv_move_detail>(n => n.MOVE_ID == order.MOVE_ID && n.MOVE_QTY > ((n.MOVE_ALLOCATED_QTY??0) + (n.MOVE_CONFIRM_QTY??0)) && !lineIds.Contains(n.LINE_ID)).Any())
                    {
                        noComplete = true;
                    }
                }

                completed = !noComplete;
            }

            return completed;
        }

        /// <summary>
        /// Each serial goes to the first matching row whose remaining ledger quantity covers it,
        /// and that amount leaves the ledger. One row with 5 and two serials of 3: the first fits
        /// and leaves 2, the second needs another row or stops the check. The ledger is the one
        /// GenerateDetailByInvs uses, so each sees the other's use.
        /// </summary>
        public void CheckSerialNoQtyMatchInvQty(List<string> serialNoList)
        {
            var serialNoService = unity.Resolve<SerialServiceNew>();
            serialNoService.SetSerialsProcessData(serialNoList);
            serialNoService.CheckInvSerialExists(serialNoList);
            var invs = serialNoService.SearchInvs(serialNoList, options);
            foreach (var serialNo in serialNoList)
            {
                var moveQty = serialNoService.GetSerialNoQty(serialNo);
                var availableInv = serialNoService.MatchInvs(serialNo, invs, options)
                    .FirstOrDefault(n => GetAvailableQty(n) >= moveQty);
                if (availableInv == null)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvMoveServiceNew_00024").FormatStr(serialNo));
                }
                ReduceAvailableQty(availableInv, moveQty);
            }
        }

        /// <summary>
        /// Each key field is matched against its own list, so rows that combine values of different
        /// serials are returned too; the case id is matched unless the options ignore it.
        /// </summary>
        private List<SCM.WMS7.Model.Models.vinventory> GetVInvsBySerialNos(List<SCM.WMS7.Model.Models.inv_serial> invSerialList)
        {
            //查询指定货品 + 指定批次属性 + 指定库存位置 + 指定LPN 的可用库存，一行为一批
            var skuIds = invSerialList.Select(s => s.SKU_ID).Distinct().ToList();
            var lots = invSerialList.Select(s => s.LOT).Distinct().ToList();
            var locs = invSerialList.Select(s => s.LOC).Distinct().ToList();
            var lpns = invSerialList.Select(s => s.LPN_ID).Distinct().ToList();
            var q = repo.GetQueryableByQuery<SCM.WMS7.Model.Models.vinventory>(n => skuIds.Contains(n.SKU_ID) &&
                lots.Contains(n.LOT) && locs.Contains(n.LOC) && lpns.Contains(n.LPN_ID)
                && n.AVAILABLE_QTY > 0, true);
            if (options == null || !options.IsIgnoreCase)
            {
                var cases = invSerialList.Select(s => s.CASE_ID).Distinct().ToList();
                q = q.Where(w => cases.Contains(w.CASE_ID));
            }
            var invs = q.ToList();
            return invs;
        }

        /// <summary>
        /// 检测序列号数量跟库存一致性
        /// </summary>
        /// <param name="serialNos"></param>
        public void CheckSerialNoQtyMatchInvQty(List<string> serialNos, string ownerId)
        {
            // A serial without a pack quantity, or with zero, counts as one unit.
            var qty = 1;
            if (serialNos.IsEmpty()) return;
            var invKeyFields = new[] { "LOT", "LOC", "FROM_LPN_ID" };
            var invSerialService = unity.Resolve<InvSerialService>();
            invSerialService.SetSerialsProcessData(serialNos, ownerId, null, null);
            invSerialService.CheckInvSerial();
            var invSerialList = invSerialService.GetInvSerials();
            // Available quantity is summed per LOT + LOC + FROM_LPN_ID key, e.g. two rows with 3
            // and 2 available give 5 for that key. Each serial is then compared against what
            // remains of its key's total.
            var vinvDic = GetVInvsBySerialNos(invSerialList)
                .GroupBy(g => g.GenerateUniqueKey(invKeyFields))
                .ToDictionary(t => t.Key, v => v.Sum(s=>s.AVAILABLE_QTY));
            // Key total 5 and serials with pack quantity 2, 2 and 2: the first two leave 3 and 1,
            // and the third needs 2 against 1 and throws. A serial whose key has no available row
            // throws as well.
            foreach (var item in invSerialList)
            {
                var key = item.GenerateUniqueKey(invKeyFields);
                if (!vinvDic.TryGetValue(key, out decimal? availableQty))
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvMoveServiceNew_00022").FormatStr(item.SERIAL_NO, key));
                var moveQty = item.PACK_QTY;
                if (!moveQty.HasValue || moveQty.Value == 0)
                    moveQty = qty;
                if (moveQty > availableQty)
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvMoveServiceNew_00023").FormatStr(item.SERIAL_NO, key, moveQty, availableQty));
                vinvDic[key] = availableQty - moveQty;
            }
        }
    }
}
