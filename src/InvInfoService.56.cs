/*
 * Builds RF inventory moves and supports related count, hold, adjustment, transfer and move-order
 * operations for the partial InvInfoService. NewMoveForRF checks and lock-processes the source
 * inventory rows and spreads a requested quantity across them as move lines. Inside one
 * ReadCommitted transaction it then creates the move order, saves its lines, and confirms or
 * allocates it. When setting SYS-10189 is on, it also carries the pallet position from the source
 * LPN to the target LPN. The methods share the pubunity work context, _repo, _unitofWork and
 * moveOptions, resolving services from pubunity and saving through _unitofWork. The transfer
 * import checks its header and lines, stamps each line with the transfer id and hands them to
 * SaveInvTransferInfo, which, like SaveInvMoveInfo, returns only failed rows as [row, message]
 * pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.DataAccess;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.CALRIVIO.Service.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.GeneralSearch;
using SCM.WMS7.DTO.Query.Interface;
using SCM.WMS7.DTO.Query.MoveOrder;
using SCM.WMS7.DTO.Query.Other;
using SCM.WMS7.DTO.Query.WaveIn;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EFEx.QueryBuilder;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Report.Base;
using SCM.WMS7.Service.Common.Report.PKlabel1;
using SCM.WMS7.Service.Common.SystemReport;
using SCM.WMS7.Service.Common.Utils;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.PDAMenu;
using SCM.WMS7.Service.RF;
using SCM.WMS7.Service.VAS;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{

    /// <summary>
    /// 得到库存信息的SERVICE
    /// </summary>
    public partial class InvInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IOutboundInfoService
    {



        /// <summary>
        /// Optional hook: when set, NewMoveForRF passes it moveServiceNew.Picks after the move has
        /// been confirmed or allocated and committed, still inside the move's transaction.
        /// </summary>
        public IDataProcessor<inv_move_pick_detail> InvMovePickAdditionalProcessor { get; set; }


        /// <summary>
        /// 一箱箱吃算法的时候字段
        /// </summary>
        protected readonly WMSCrudRepository _repo;


        /// <summary>
        /// 一箱箱吃算法的时候字段
        /// </summary>
        protected readonly UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// 一箱箱吃算法的时候字段
        /// </summary>
        private IWmsWorkContext pubunity;

        /// <summary>
        /// 一箱箱吃算法的时候字段
        /// </summary>
        private MoveOptions moveOptions;


        #region 平移
        #region 新平移 : 如果方法名变化，则相关API都得变化


        /// <summary>
        /// 新平移: new move for RF
        /// </summary>
        /// <param name="list"></param>
        /// <param name="whgid"></param>
        /// <param name="moveQty"></param>
        /// <param name="toloc"></param>
        /// <param name="tocaseid"></param>
        /// <param name="tolpnid"></param>
        /// <param name="wh"></param>
        /// <param name="moveUdf"></param>
        /// <param name="isConfirm"></param>
        /// <param name="moveDto"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public SyncResult NewMoveForRF(List<InvQueryDTO> list, string whgid, decimal moveQty, string toloc, string tocaseid, string tolpnid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, InvMoveUDfEditDTO moveUdf = null, string isConfirm = "Y"/*move差异*/, InvMoveEditDTO moveDto = null, InvMoveOptions options = null)
        {
            // Takes the rows of list in order until moveQty is used up, then creates the move
            // order in one transaction and confirms it (isConfirm "Y") or allocates it. It returns
            // the new MOVE_ID as DATA_ID. Any failure inside the transaction resets the unit of
            // work, rolls back and rethrows. Every service comes from pubunity, which must already
            // hold a work context.
            InvMoveService moveServiceNew = pubunity.Resolve<InvMoveService>();
            InboundFunction inboundFunction = pubunity.Resolve<InboundFunction>();

            // Used only when a target location is given that differs from a row's current
            // location.
            var ReceiptLocAppointmentService = pubunity.Resolve<IReceiptLocAppointmentService>();//仓库容器的预约接口

            var sellList = new List<InvMoveDetailEditDTO>();
            // An empty list is refused before any occupancy check or lock processing runs.
            if (!list.Any()) throw new BusinessException(C.R("InvInfoService_000408"));

            // Runs on the full list, before rows without usable quantity are dropped by the filter
            // below.
            CjbMoveStockupOccupancyCheck(pubunity, list);

            var invFunction = pubunity.Resolve<InvFunction>();

            // Lock processing runs before the filter below, which then reads USABLE_QTY; the owner
            // is taken from the first row.
            invFunction.ProcessStockupVinventory(list, list[0].OWNER_ID, ProcessStockupFunctionEnum.Out.ToString(), pubunity, "USABLE_QTY"); //处理库存锁

            // Rows with zero or negative usable quantity cannot contribute to the move.
            list = list.Where(n => n.USABLE_QTY > 0).ToList();
            // Greedy fill in list order. Example: moveQty 10 with rows of 4 and 8 usable gives a
            // line of 4 (6 left), then a line of 6, after which the loop stops.
            foreach (var item in list)
            {
                InvMoveDetailEditDTO model = new InvMoveDetailEditDTO();
                model.Extend(item);

                // Each target field (location, LPN, case) falls back to the source row's own value
                // when the argument is null or empty.
                if (!string.IsNullOrEmpty(toloc))
                {
                    model.TO_LOC = toloc;

                    //检查货位预约
                    if (toloc != item.LOC)
                        ReceiptLocAppointmentService.CheckLocIsAppointmented(toloc);

                }
                else
                {
                    model.TO_LOC = item.LOC;
                }
                //目标库存外部标签号
                if (!string.IsNullOrEmpty(tolpnid))
                {
                    model.TO_LPN_ID = tolpnid;
                }
                else
                {
                    model.TO_LPN_ID = item.LPN_ID;
                }

                //目标库存箱号
                if (!string.IsNullOrEmpty(tocaseid))
                {
                    model.TO_CASE_ID = tocaseid;
                }
                else
                {
                    model.TO_CASE_ID = item.CASE_ID;
                }

                // This option overrides both tocaseid and the source case.
                if (this.moveOptions != null && this.moveOptions.IsClearToCaseId)
                {
                    model.TO_CASE_ID = "N/A";
                }

                // The comparison is strict, so a row equal to the remaining quantity goes to the
                // else branch, is moved whole and brings moveQty to 0.
                if (item.USABLE_QTY > moveQty)
                {
                    model.MOVE_QTY = moveQty;
                    moveQty = 0;
                }
                else
                {
                    model.MOVE_QTY = item.USABLE_QTY;
                    moveQty = CommonMethod.GetDecReduce(moveQty, item.USABLE_QTY);
                }
                // Serial control is looked up for each line's owner and SKU.
                model.IS_SERIAL = inboundFunction.checkSerailControl(pubunity, item.OWNER_ID, item.SKU_ID);
                sellList.Add(model);
                // Stops at the row that completes the quantity, leaving the later rows untouched.
                if (moveQty == 0)
                {
                    break;
                }
            }
            // The usable stock did not cover the request. Example: moveQty 10 with rows of 3 and 4
            // leaves 3 and throws here.
            if (moveQty > 0)
            {
                throw new BusinessException(C.R("InvMoveOrderService_00009"));
            }
            // Reached only when no usable rows remain and moveQty was zero or less, because
            // otherwise the check above throws first.
            if (!sellList.Any())
            {
                throw new BusinessException(C.R("InvMoveOrderService_00010"));
            }
            // With SYS-10189 on, the target LPN must exist and hold no inventory (INV_QTY <= 0),
            // otherwise the move is refused before the transaction starts. This means lpnHaveSeted
            // ends up true whenever the setting is on.
            var isTrunOnEndLocationoccupied = CacheSysSetting.IsSettingSwitchOn(pubunity, "SYS-10189");
            bool lpnHaveSeted = false;
            if (isTrunOnEndLocationoccupied)
            {
                var tolpn = _repo.GetByID<lpn>(tolpnid);
                if (tolpn != null && tolpn.INV_QTY <= 0)
                {
                    lpnHaveSeted = true;
                }
                else
                {
                    throw new BusinessException(C.R("InvMoveOrderService_00011").FormatStr(tolpnid));
                }
            }
            // The owner comes from the first move line; its owner row supplies SERIAL_CONTROL and
            // SKU_OWNER_ID for the header.
            var ownerid = sellList.FirstOrDefault()?.OWNER_ID;
            var conver = _repo.GetByID<owner>(ownerid);
            // The transaction is opened on _unitofWork's own data context, so the several
            // _unitofWork.Commit calls below stay inside it until tran.Commit and are undone
            // together by the rollback.
            var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                #region 移动单创建

                // Status is Confirmed when isConfirm is "Y" and Allocated otherwise. Mode, type
                // and reason default to RFMove, Normal and Optimize, and the warehouse prefers
                // wh.WH_GID over whgid.
                var inv = new InvMoveEditDTO
                {
                    WH_ID = wh?.WH_GID ?? whgid,
                    OWNER_ID = ownerid,
                    MOVE_STATUS_SC = isConfirm == "Y" ? InvMoveStatus.Confirmed : InvMoveStatus.Allocated,
                    MOVE_MODE_SC = options?.MoveModeSC ?? "RFMove",
                    MOVE_TYPE_SC = options?.MoveTypeSC ?? "Normal",
                    MOVE_REASON_SC = options?.MoveReasonSC ?? "Optimize",
                    MOVE_DATE = DateTime.Now,
                    SERIAL_CONTROL = conver.SERIAL_CONTROL,
                    SKU_OWNER_ID = conver.SKU_OWNER_ID
                };

                // moveDto and then moveUdf are applied after the defaults above, in that order.
                if (moveDto != null)
                {
                    inv.Extend(moveDto, "");
                }

                if (moveUdf != null)
                {
                    inv.Extend(moveUdf, "");
                }

                // Binds the header to moveServiceNew; MOVE_ID is read after this call, and the
                // AddDetails and confirm/allocate calls below act on this same move.
                moveServiceNew.SetData(inv, true);

                var ID = inv.MOVE_ID;

                // Serial details are saved before the lines themselves are added.
                SaveInvMoveSerialDetal(sellList, pubunity, _unitofWork); //保存详细表数据 use pubUnity  use _unitofWork

                var resultList = moveServiceNew.AddDetails(sellList);
                // The first line marked IS_OK "N" aborts the whole move with its message, and the
                // catch below rolls it back.
                if (resultList.Any(a => a.IS_OK == "N"))
                {
                    throw new BusinessException(resultList.First(f => f.IS_OK == "N").ERROR_MSG);
                }

                // The header and lines are saved before the confirm or allocate step, and that
                // step's changes get their own save at the second commit; both saves remain inside
                // tran.
                _unitofWork.Commit();

                if (isConfirm == "Y")
                {
                    moveServiceNew.AddComplatedDetails(false);
                }
                else
                {
                    // A move that is not confirmed is allocated instead, with triggerDirectZero
                    // set.
                    moveServiceNew.AddAllocateDetails(triggerDirectZero: true, false);
                }

                _unitofWork.Commit();

                if (InvMovePickAdditionalProcessor != null)
                {
                    _ = pubunity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

                    InvMovePickAdditionalProcessor.Exceute(moveServiceNew.Picks);
                }

                #endregion

                #region  清空托盘货位

                // list now holds only the filtered rows, so the source LPN is that of the first
                // row with usable quantity.
                var lpnid = list.FirstOrDefault().LPN_ID;
                // With the setting on and a target LPN given, lpnHaveSeted is always true here,
                // because the check before the transaction would otherwise have thrown.
                if (isTrunOnEndLocationoccupied && !string.IsNullOrEmpty(tolpnid))
                {
                    //旧托盘码
                    var oldlpn = _repo.GetByID<lpn>(lpnid);
                    if (lpnHaveSeted)
                    {
                        var newlpn = _repo.GetByID<lpn>(tolpnid);
                        if (newlpn != null && oldlpn != null)
                        {
                            // The target pallet takes over the source pallet's position.
                            newlpn.PALLET_POSITION = oldlpn.PALLET_POSITION;
                            _repo.Update(newlpn);
                        }
                    }

                    // The source pallet loses its position only when it now holds no inventory,
                    // i.e. the move emptied it.
                    if (oldlpn != null && oldlpn.INV_QTY <= 0)
                    {
                        oldlpn.PALLET_POSITION = string.Empty;
                        _repo.Update(oldlpn);
                    }
                    _unitofWork.Commit();
                }

                #endregion

                tran.Commit();
                return new SyncResult() { IS_OK = "Y", DATA_ID = ID };

            }
            catch (Exception)
            {
                // The undo step has its own guard, so a failure while rolling back is only logged
                // and the original exception is the one rethrown.
                try
                {
                    // Pending unit-of-work changes are discarded before the database rollback.
                    _unitofWork.Reset();
                    tran.Rollback();
                }
                catch (Exception ex)
                {
                    LogEx.LogDebug(ex.Message);
                }
                throw;
            }
            finally
            {
                tran?.Dispose();
            }

        }
        #endregion

        #region 新平移 End

        #endregion
        #endregion

        /// <summary>
        /// Registers eventCode with the work context's MessageTool and logs the begin event of data
        /// under it (as AppServiceBase.SendPreStandardBeginEventLog does).
        /// </summary>
        private void SendPreStandardBeginEventLog(IWmsWorkContext unity, object data, SCM.WMS7.Service.Tools.StandardPreEventCode eventCode)
        {
            // The event code is registered before the send, so the begin event is logged under it.
            var mqTool = unity.Resolve<SCM.WMS7.Service.Tools.MessageTool>();
            mqTool.RegisterStandardPreEventCode(eventCode);
            mqTool.SendPreStandardBeginEventLog(data);
        }

        /// <summary>
        /// 生成初盘明细消息: queues the event of the count's first-count lines
        /// (StandardPostEventCode.IN_POST_INVCOUNT_CREATE_FST) as an event_log row in the caller's
        /// unit of work, saved with its commit and pushed later by MessageTool.SendEventLog, as the
        /// recount step does with IN_POST_INVCOUNT_CREATE_REC.
        /// </summary>
        private void SaveGenFirstMessage(string invCountId)
        {
            var msgTool = pubunity.Resolve<SCM.WMS7.Service.Tools.MessageTool>();
            // The event payload carries the count id and the warehouse GID taken from pubunity,
            // and the count id is passed again as the last argument.
            pubunity.Resolve<UnitOfWorkWrap<scmwmsContext>>().Insert(msgTool.GenerateEventLog("WMS", C.R(SCM.WMS7.Service.Tools.StandardPostEventCode.IN_POST_INVCOUNT_CREATE_FST.GetDescription()), new { INVCOUNT_ID = invCountId, WH_GID = CommonMethod.GetWhGid(pubunity) }, invCountId));
        }

        /// <summary>
        /// The holds the count placed (EXTERNAL_ORDER_ID is the count) on the given SKUs that wait
        /// for or are pending release, the statuses GetInvHoldsByAdjDetail takes for a count's holds.
        /// </summary>
        private List<inv_hold> GetInvHoldList(string invCountId, List<string> skuIds)
        {
            // Statuses are matched by ordinal because HOLD_STATUS_SC is compared as an int; an
            // empty skuIds list matches no holds.
            var statuses = new List<int>() { InvHoldStatus.WaitRelease.Ordinal(), InvHoldStatus.PendingRelease.Ordinal() };
            return pubunity.Resolve<CrudRepositoryBase>().GetByQuery<inv_hold>(n => n.EXTERNAL_ORDER_ID == invCountId && skuIds.Contains(n.SKU_ID) && statuses.Contains(n.HOLD_STATUS_SC));
        }

        /// <summary>
        /// 删除补货移动单: the move order of a deleted replenishment is dropped with its allocation
        /// cancelled and its lines deleted (InvMoveServiceNew.DeleteFromAllocate), in the caller's
        /// work context (already that of the warehouse wh), whose unit of work it saves with.
        /// </summary>
        public void DeleteInvMoveOrder(string moveId, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            unity.Resolve<InvMoveServiceNew>().DeleteFromAllocate(moveId);
        }

        /// <summary>
        /// 填充单位: each new adjustment line gets the units of its pack: UOM_ID the pack level of
        /// its UOM_ID (the each level when it names none of the pack's levels) and EA_UOM_ID the
        /// each level, as InvMoveTRService.SetDefault fills move lines.
        /// </summary>
        private void FullUomId(List<inv_adj_detail> details)
        {
            var skuPackService = pubunity.Resolve<ISkuPackService>();
            // Lines without a PACK_ID are left unchanged.
            foreach (var detail in details.Where(d => !string.IsNullOrEmpty(d.PACK_ID)))
            {
                // Init points the shared pack service at this line's pack, so GetPackByUom and
                // EAPack below read that pack.
                skuPackService.Init(detail.PACK_ID);
                // A UOM_ID naming one of the pack's levels keeps that level; an empty UOM_ID, or
                // one the pack lacks, falls back to the each level.
                var pack = (string.IsNullOrEmpty(detail.UOM_ID) ? null : skuPackService.GetPackByUom(detail.UOM_ID)) ?? skuPackService.EAPack;
                detail.EA_UOM_ID = skuPackService.EAPack?.UOM_ID ?? detail.EA_UOM_ID;
                // If the pack has no each level, pack is null and both fields keep their old
                // values.
                detail.UOM_ID = pack?.UOM_ID ?? detail.UOM_ID;
            }
        }

        /// <summary>The merge number (REPLENISHMENT_MERGE) drawn for the owner group of replenishments being completed.</summary>
        private string mergeId;

        /// <summary>
        /// EXCEL导入库存转移明细: 单据须为新建且尚无明细, 明细的转移单号为空时取 id, 不同单号时拒绝; 保存同 SaveInvTransferInfo
        /// </summary>
        public List<object> SaveImportInvTransferInfo(string id, string operation, List<object> invTransferDetailList)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new BusinessException(C.R("TRANSFER_ID") + " " + C.R("VAS_000357"));
            }
            // Reads here go through a container from UnityTool, not through pubunity.
            var cntx = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            var transfer = cntx.Resolve<CrudRepository<inv_transfer>>().GetByID(id);
            // Only a transfer still in New status can take imported lines.
            if (transfer == null || transfer.TRANSFER_STATUS_SC != CommonStatus.New)
            {
                throw new BusinessException(C.R("InboundInfoService_000048"));
            }
            // The import is refused when the transfer already has any detail lines.
            if (cntx.Resolve<CrudRepository<inv_transfer_detail>>().GetByQuery(q => q.TRANSFER_ID == id, true, true).Count > 0)
            {
                throw new BusinessException(C.R("InvInfoService_000466"));
            }
            // Lines are stamped in order. The first line naming a different transfer stops the
            // import with nothing saved, though the lines before it have already had TRANSFER_ID
            // set in memory.
            foreach (var obj in invTransferDetailList)
            {
                var line = obj as InvTransferDetailEditDTO;
                if (!string.IsNullOrEmpty(line.TRANSFER_ID) && id != line.TRANSFER_ID)
                {
                    // This has the same [row, message] shape as a failed save row; the message
                    // shows the line's transfer id and then the header id.
                    return new List<object> { line, C.R("TRANSFER_ID") + ":" + line.TRANSFER_ID + "," + id + "," + C.R("InvInfoService_000361") };
                }
                line.TRANSFER_ID = id;
            }
            // Only the failed rows come back, so an empty list means every line was saved.
            return SaveInvTransferInfo(operation, invTransferDetailList);
        }

        /// <summary>
        /// 保存库存转移明细 (the batch save's form): the InvTransferDetailEditDTO rows go through
        /// SaveInvTransferInfoDetail; each failed row comes back as [row, message].
        /// </summary>
        public List<object> SaveInvTransferInfo(string operation, List<object> objectList)
        {
            // Any element that is not an InvTransferDetailEditDTO enters the list as null through
            // the as cast.
            var results = SaveInvTransferInfoDetail(operation, objectList.Select(o => o as InvTransferDetailEditDTO).ToList());
            // Successful rows are dropped, and each failure becomes a two-item list of its DATA
            // and ERROR_MSG.
            return results.Where(r => r.IS_OK == "N").Select(r => (object)new List<object> { r.DATA, r.ERROR_MSG }).ToList();
        }

        /// <summary>
        /// 保存库存移动明细 (the batch save's form): the InvMoveDetailEditDTO rows go through
        /// SaveInvMoveInfo; each failed row comes back as [row, message].
        /// </summary>
        public List<object> SaveInvMoveInfo(string operation, List<object> objectList)
        {
            // The argument is a List<InvMoveDetailEditDTO>, so overload resolution picks the typed
            // SaveInvMoveInfo and this method does not call itself.
            var results = SaveInvMoveInfo(operation, objectList.Select(o => o as InvMoveDetailEditDTO).ToList());
            return results.Where(r => r.IS_OK == "N").Select(r => (object)new List<object> { r.DATA, r.ERROR_MSG }).ToList();
        }
    }
}
