/*
 * Builds inventory move orders from stock rows and cancels allocations on moves that already
 * exist. One of the Init overloads fills a header DTO and numbered detail DTOs by spreading a
 * requested quantity over usable stock rows. Move or CreateMove then passes those DTOs to the
 * inventory service. For an existing move, SetProcessData loads the order and clears cached lists.
 * CancelAllocate then lowers allocated quantities, deletes pick rows, records inventory
 * transactions, recomputes the order status and its history row, and commits the unit of work.
 * State lives in instance fields, so calls must follow these sequences on one instance.
 */
using Dapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.Processor.Model.DTO.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Rule;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.RuleEngine;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Distribution.Model.Migrations;
using SCM.WMS7.DTO.Api;
using Quantum.Framework;
using SCM.WMS7.Service.RuleEngine.Common;

namespace SCM.WMS7.Service.Common.Processor.Inv
{
    public partial class InvMoveProcessor
    {
        protected IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Header DTO built by whichever Init ran last and read by Move, CreateMove and
        /// SendMessage.
        /// </summary>
        private InvMoveEditDTO _orderDTO;
        /// <summary>
        /// Detail DTOs built alongside _orderDTO; LINE_ID restarts at 1 in each build.
        /// </summary>
        private List<InvMoveDetailEditDTO> _detailDTOs;
        private InvInfoService _invService;
        /// <summary>
        /// Existing move loaded by SetProcessData and used by the cancellation and status methods.
        /// </summary>
        private inv_move _order;
        /// <summary>
        /// Lazy cache behind DetailList, cleared by Reset.
        /// </summary>
        private List<inv_move_detail> _detailList;
        /// <summary>
        /// Set by CancelAllocate and cleared by Reset.
        /// </summary>
        private List<inv_move_pick_detail> _pickDetailList;
        /// <summary>
        /// Move status codes, used to turn status numbers into display names for error messages.
        /// </summary>
        private SysCodeSetting _sysCode;
        private InvCommonMethod _invCommonMethod;
        private InvTransRecord _invTransRecord;
        private DTO_LOGIN_USER_INFO _user;
        private string _userssId;
        /// <summary>
        /// Header UDF values set by SetUdf and applied at the end of the InvMoveDTO overload of
        /// Init.
        /// </summary>
        private UDFSettingDTO _udf;
        private IOperationLogProcessor operationLogProcessor;
        /// <summary>
        /// Owner and SKU rule cache; PreLoadData fills the SKU rules that IsSerialSku reads.
        /// </summary>
        private CacheOwnerInfo cacheOwnerInfo;

        /// <summary>
        /// Every collaborator is resolved from the given work context at construction, so one
        /// instance is tied to that context and to the user logged in when it is built.
        /// </summary>
        public InvMoveProcessor(IWmsWorkContext unity)
        {
            _unity = unity;
            InitByUnity();
        }

        /// <summary>
        /// Takes the repository, unit of work, services, caches and the logged-in user of the work
        /// context (as the move detail processors do).
        /// </summary>
        private void InitByUnity()
        {
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _invService = _unity.Resolve<InvInfoService>();
            _sysCode = new SysCodeSetting(SysCodeSetting.MOVE_STATUS, _unity);
            _invCommonMethod = _unity.Resolve<InvCommonMethod>();
            _invTransRecord = _unity.Resolve<InvTransRecord>();
            operationLogProcessor = _unity.Resolve<IOperationLogProcessor>();
            cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
            // The user read here later stamps assign, confirm and history fields in
            // UpdateOrderStatus.
            _user = Utility.GetLoginUser();
            _userssId = Utility.GetUserSessionID();
        }

        public List<inv_move_detail> DetailList
        {
            get
            {
                // Queried on first read for the current _order and then cached, so _order must be
                // set first; Reset puts it back to null so the next read queries again.
                if (_detailList == null)
                {
                    _detailList = _repo.GetByQuery<inv_move_detail>(p => p.MOVE_ID == _order.MOVE_ID);
                }

                return _detailList;
            }
        }

        public InvMoveEditDTO OrderDTO
        {
            get
            {
                return _orderDTO;
            }
        }

        public List<InvMoveDetailEditDTO> DetailDTOs
        {
            get
            {
                return _detailDTOs;
            }
        }

        /// <summary>
        /// Single-line entry point; validation, stock lookup and splitting all happen in Build.
        /// </summary>
        public void Init(InvMoveDetailDTO moveInfo)
        {
            Build(moveInfo);
        }


        /// <summary>
        /// Fills defaults for a missing mode, type, reason and device-task flag, then makes one
        /// detail per input line from that line's first stock row, moving that row's whole usable
        /// quantity; the line's own qty does not set the amount.
        /// </summary>
        public void Init(InvMoveDTO invmove,List<InvMoveDetailDTO> details)
        {
            // When the header has no owner, the first input line's owner is used, and First throws
            // if details is empty in that case.
            _orderDTO = new InvMoveEditDTO()
            {
                OWNER_ID = string.IsNullOrEmpty(invmove.ownerid) ? details.First().ownerid : invmove.ownerid,
                MOVE_STATUS_SC = InvMoveStatus.New,
                MOVE_MODE_SC = string.IsNullOrEmpty(invmove.moveModeSc) ? "STMove" : invmove.moveModeSc,
                MOVE_TYPE_SC = string.IsNullOrEmpty(invmove.moveTypeSc) ? "Normal" : invmove.moveTypeSc,
                MOVE_REASON_SC = string.IsNullOrEmpty(invmove.moveReasonSc) ? "Optimize" : invmove.moveReasonSc,
                IS_GENERATE_DEVICE_TASK = string.IsNullOrEmpty(invmove.IsGenrateTask) ? "N" : invmove.IsGenrateTask,
                EXTERNAL_MOVE_ID = invmove.externalMoveId,
                EXTERNAL_MOVE_ID2 = invmove.externalMoveId2,
                SERVICE_TYPE = invmove.serviceType,
                MOVE_DATE = DateTime.Now,
                MOVE_REASON_DESCR = invmove.moveReasonDescr
            };

            var owner = cacheOwnerInfo.GetOwner(_orderDTO.OWNER_ID);
            // Falls back in order: the cached owner's SKU_OWNER_ID, then its OWNER_ID, then the
            // header owner when no owner is cached.
            _orderDTO.SKU_OWNER_ID = owner?.SKU_OWNER_ID ?? owner?.OWNER_ID ?? _orderDTO.OWNER_ID;

            var num = 1;
            _detailDTOs = new List<InvMoveDetailEditDTO>();
            // SKU rules are loaded into the cache per owner before the loop, so IsSerialSku below
            // can find them.
            PreLoadData(invmove,details);

            foreach (InvMoveDetailDTO moveDetail in details)
            {
                // A header owner overrides each line's owner, matching the grouping key
                // PreLoadData used.
                if (!string.IsNullOrEmpty(invmove.ownerid))
                {
                    moveDetail.ownerid = invmove.ownerid;
                }
                // Validation runs before the usable-quantity test, so a line with no usable stock
                // still throws if it is invalid.
                CheckReqired(moveDetail);
                CheckLoc(moveDetail);
                // Only the first stock row of each line is used; First throws on an empty list.
                var inv = moveDetail.invList.First();
                if (inv.USABLE_QTY <= 0)
                {
                    continue;
                }
                var detail = new InvMoveDetailEditDTO();
                WmsAutoMapper.Mapper.Map(inv, detail);
                decimal qty = inv.USABLE_QTY ;
                detail.MOVE_QTY = qty;
                detail.SKU_OWNER_ID = _orderDTO.SKU_OWNER_ID;
                detail.MOVE_CONFIRM_QTY = 0;
                detail.PACK_QTY = qty;
                detail.TO_LOC = moveDetail.toloc;
                detail.TO_CASE_ID = string.IsNullOrEmpty(moveDetail.tocaseid) ? inv.CASE_ID : moveDetail.tocaseid;
                detail.TO_LPN_ID = string.IsNullOrEmpty(moveDetail.tolpnid) ? inv.LPN_ID : moveDetail.tolpnid;
                detail.MOVE_ID = _orderDTO.MOVE_ID;
                detail.UDF = moveDetail.UDF;
                if (moveDetail.UDF != null)
                {
                    // Detail UDFs are applied with the MOVED_ prefix, while the header below uses
                    // MOVE_.
                    detail.Extend(moveDetail.UDF, "MOVED_");
                }
                _detailDTOs.Add(detail);
                detail.IS_SERIAL = IsSerialSku(moveDetail.ownerid, moveDetail.skuid) ? "Y" : "N";
                detail.LINE_ID = num++;
            }
            
            // _udf takes effect only if SetUdf was called before this Init.
            if (_udf != null)
            {
                _orderDTO.Extend(_udf, "MOVE_");
            }
        }

        private void PreLoadData(InvMoveDTO invmove, List<InvMoveDetailDTO> details) {
            // The key is the header owner when given, else each line's owner, giving one
            // AddSkuRules call per owner with its distinct SKU ids.
            foreach (var g in details.GroupBy(s => string.IsNullOrEmpty(invmove.ownerid) ? s.ownerid : invmove.ownerid))
            {
                cacheOwnerInfo.AddSkuRules(g.Key, g.Select(s => s.skuid).Distinct().ToArray());
            }
        }

        public bool IsSerialSku(string ownerId,string skuId) {
            // True only when a cached rule exists and its IS_SERIAL is exactly "Y"; a missing rule
            // counts as not serial.
            var skurule = cacheOwnerInfo.GetSkuRule(ownerId, skuId);
            return "Y" == skurule?.IS_SERIAL;
 
        }

        /// <summary>
        /// 创建移动单 明细
        /// </summary>
        /// <param name="moveInfo"></param>
        private void Build(InvMoveDetailDTO moveInfo)
        {
            // Validation comes before number generation, so a rejected request draws no move
            // number.
            CheckReqired(moveInfo);
            CheckLoc(moveInfo);
            string moveId = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE");

            _orderDTO = new InvMoveEditDTO()
            {
                WH_ID = CommonMethod.GetWhGid(_unity),
                OWNER_ID = moveInfo.ownerid,
                MOVE_ID = moveId,
                MOVE_STATUS_SC = moveInfo.isOnlyCreateOrder ? InvMoveStatus.New : InvMoveStatus.Confirmed,//只创建单据生成新的移单，非只创建单据生成确认后的
                MOVE_MODE_SC = string.IsNullOrEmpty(moveInfo.Mode) ? "RFMove" : moveInfo.Mode,
                MOVE_TYPE_SC = "Normal",
                MOVE_REASON_SC = "Optimize",
                MOVE_DATE = DateTime.Now
            };

            List<InvQueryDTO> invs = new List<InvQueryDTO>();
            // Stock supplied by the caller is used as is; otherwise it is queried using the
            // filters on the request.
            if (moveInfo.invList == null)
            {
                invs = GetInvs(moveInfo);
            }
            else
            {
                invs = moveInfo.invList;
            }



            // Throws only when no stock rows matched at all; rows with zero usable stock are
            // merely skipped below.
            if (invs.Count == 0)
            {
                throw new BusinessException(C.R("Processor_Inv_000001"));
            }

            // The requested quantity is kept for the error message, because notEnoughQty is used
            // up in the loop.
            var moveQty = moveInfo.qty;

            // notEnoughQty is what is still to be placed; with moveAll it starts at
            // decimal.MaxValue and is never lowered, so every usable row is taken whole and,
            // unless moveEqualToQty is also set, the loop runs to the end.
            var notEnoughQty = moveInfo.moveAll ? decimal.MaxValue : moveInfo.qty;

            var num = 1;
            _detailDTOs = new List<InvMoveDetailEditDTO>();
            foreach (var inv in invs)
            {
                if (inv.USABLE_QTY <= 0)
                {
                    continue;
                }
                var moveDetail = new InvMoveDetailEditDTO();

                WmsAutoMapper.Mapper.Map(inv, moveDetail);
                // Takes the smaller of the remainder and the row's usable quantity; for example,
                // qty 10 over rows with 4 and 8 usable gives 4 and then 6, the remainder reaches 0
                // and the loop stops.
                decimal qty = notEnoughQty >= inv.USABLE_QTY ? inv.USABLE_QTY : notEnoughQty;
                // With moveEqualToQty the whole remainder goes onto the first usable row, even
                // when it exceeds that row's usable quantity, and the remainder is zeroed below so
                // the loop ends after one line.
                if (moveInfo.moveEqualToQty)
                {
                    qty = notEnoughQty;
                }
                moveDetail.MOVE_QTY = qty;
                // Create-only orders start with nothing confirmed; otherwise each line is
                // confirmed in full at once.
                moveDetail.MOVE_CONFIRM_QTY = moveInfo.isOnlyCreateOrder ? 0 : qty;
                moveDetail.PACK_QTY = qty;
                moveDetail.TO_LOC = moveInfo.toloc;
                moveDetail.TO_CASE_ID = string.IsNullOrEmpty(moveInfo.tocaseid) ? inv.CASE_ID : moveInfo.tocaseid;
                moveDetail.TO_LPN_ID = string.IsNullOrEmpty(moveInfo.tolpnid) ? inv.LPN_ID : moveInfo.tolpnid;
                moveDetail.MOVE_ID = moveId;
                _detailDTOs.Add(moveDetail);               
                moveDetail.LINE_ID = num++;
                if (!moveInfo.moveAll)
                {
                    notEnoughQty = notEnoughQty >= inv.USABLE_QTY ? notEnoughQty - inv.USABLE_QTY : 0;
                }

                if (moveInfo.moveEqualToQty)
                {
                    notEnoughQty = 0;
                }
                if (notEnoughQty == 0)
                {
                    break;
                }
            }
            // Without moveAll, a leftover means usable stock fell short: rows with 4 and 3 against
            // 10 leave 3 and raise the error quoting 10. With no usable rows at all, the leftover
            // equals the request and the error is raised as well.
            if (!moveInfo.moveAll && notEnoughQty > 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Inv_000002"),moveQty));
            }
        }

        /// <summary>
        /// Builds one order under one new move number from several lines, each with its own stock
        /// list; LINE_ID keeps counting across all lines.
        /// </summary>
        public void Init(InvMoveQueryDTO moveInfo, List<InvMoveDetailDTO> details, bool isOnlyCreateOrder)
        {
            string moveId = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE");

            _orderDTO = new InvMoveEditDTO()
            {
                WH_ID = CommonMethod.GetWhGid(_unity),
                OWNER_ID = moveInfo.OWNER_ID,
                MOVE_ID = moveId,
                MOVE_STATUS_SC = isOnlyCreateOrder ? InvMoveStatus.New : InvMoveStatus.Confirmed,//只创建单据生成新的移单，非只创建单据生成确认后的
                MOVE_MODE_SC = string.IsNullOrEmpty(moveInfo.MOVE_MODE_SC) ? "RFMove" : moveInfo.MOVE_MODE_SC,
                MOVE_TYPE_SC = "Normal",
                MOVE_REASON_SC = "Optimize",
                MOVE_DATE = DateTime.Now
            };

            var num = 1;
            _detailDTOs = new List<InvMoveDetailEditDTO>();
            foreach (var moveInfo1 in details)
            {
                List<InvQueryDTO> invs = moveInfo1.invList;
                // This test comes before CheckReqired, so an empty stock list is reported ahead of
                // missing fields.
                if (invs.Count == 0)
                {
                    throw new BusinessException("没有满足可移动的数据");
                }
                var moveQty = moveInfo1.qty;

                CheckReqired(moveInfo1);
                CheckLoc(moveInfo1);
                foreach (var inv in invs)
                {
                    if (inv.USABLE_QTY <= 0)
                    {
                        continue;
                    }
                    var moveDetail = new InvMoveDetailEditDTO();

                    WmsAutoMapper.Mapper.Map(inv, moveDetail);
                    // Each input line is filled on its own from its stock rows, up to its
                    // quantity, and moveQty is lowered as rows are taken. If there is not enough
                    // stock, no error is raised.
                    decimal qty = moveQty >= inv.USABLE_QTY ? inv.USABLE_QTY : moveQty;
                    moveDetail.MOVE_QTY = qty;
                    moveDetail.MOVE_CONFIRM_QTY = isOnlyCreateOrder ? 0 : qty;
                    moveDetail.PACK_QTY = qty;
                    moveDetail.TO_LOC = moveInfo1.toloc;
                    moveDetail.TO_CASE_ID = string.IsNullOrEmpty(moveInfo1.tocaseid) ? inv.CASE_ID : moveInfo1.tocaseid;
                    moveDetail.TO_LPN_ID = string.IsNullOrEmpty(moveInfo1.tolpnid) ? inv.LPN_ID : moveInfo1.tolpnid;
                    moveDetail.MOVE_ID = moveId;
                    _detailDTOs.Add(moveDetail);
                    moveDetail.LINE_ID = num++;
                    moveQty -= qty;
                    if (moveQty <= 0)
                    {
                        break;
                    }
                }

            }
        }

        /// <summary>
        /// 检查库位: 给出的来源库位和要检查的目标库位必须存在
        /// </summary>
        private void CheckLoc(InvMoveDetailDTO moveInfo)
        {
            // The source location is optional; only one that is given must exist.
            if (!string.IsNullOrEmpty(moveInfo.fromloc) && _repo.GetByID<location>(moveInfo.fromloc) == null)
            {
                throw new BusinessException("[" + moveInfo.fromloc + "]" + C.R("Processor_DetailProcessor_000017"));
            }
            // The destination is looked up only when isCheckToLoc is set; otherwise it is not
            // verified here.
            if (moveInfo.isCheckToLoc && _repo.GetByID<location>(moveInfo.toloc) == null)
            {
                throw new BusinessException("[" + moveInfo.toloc + "]" + C.R("Processor_DetailProcessor_000017"));
            }
        }

        /// <summary>
        /// 来源库存: 货主、货品以及给出的来源库位/LPN/箱号/批次的库存
        /// </summary>
        private List<InvQueryDTO> GetInvs(InvMoveDetailDTO moveInfo)
        {
            // Starts from owner and SKU and narrows with each optional filter; every Where adds an
            // AND condition, and nothing is read until ToList.
            var query = _repo.GetQueryableByQuery<vinventory>(n => n.OWNER_ID == moveInfo.ownerid && n.SKU_ID == moveInfo.skuid, false);
            if (!string.IsNullOrEmpty(moveInfo.fromloc))
            {
                query = query.Where(n => n.LOC == moveInfo.fromloc);
            }
            if (!string.IsNullOrEmpty(moveInfo.fromlpnid))
            {
                query = query.Where(n => n.LPN_ID == moveInfo.fromlpnid);
            }
            if (!string.IsNullOrEmpty(moveInfo.fromcaseid))
            {
                query = query.Where(n => n.CASE_ID == moveInfo.fromcaseid);
            }
            // A null or empty lot list means any lot.
            if (moveInfo.lots != null && moveInfo.lots.Count > 0)
            {
                query = query.Where(n => moveInfo.lots.Contains(n.LOT));
            }
            return WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(query.ToList());
        }

        /// <summary>
        /// Throws on the first broken rule, in this order: owner, SKU, destination when
        /// isCheckToLoc, then a positive qty unless moveAll.
        /// </summary>
        private void CheckReqired(InvMoveDetailDTO moveInfo)
        {
            if (string.IsNullOrEmpty(moveInfo.ownerid))
            {
                throw new BusinessException(C.R("Processor_Inv_000004"));
            }
            if (string.IsNullOrEmpty(moveInfo.skuid))
            {
                throw new BusinessException(C.R("Processor_Inv_000005"));
            }
            if (moveInfo.isCheckToLoc && string.IsNullOrEmpty(moveInfo.toloc))
            {
                throw new BusinessException(C.R("Processor_Inv_000006"));
            }
            if (!moveInfo.moveAll && moveInfo.qty <= 0)
            {
                throw new BusinessException(C.R("Processor_Inv_000007"));
            }
        }


        /// <summary>
        /// Requires an Init call first, since it reads _orderDTO and _detailDTOs; the header is
        /// saved as Confirmed before the details.
        /// </summary>
        public void Move()
        {
            //添加移库单            
            _invService.SaveInvMoveComfirm(_orderDTO, _unity, _unitofWork, InvMoveStatus.Confirmed,true);
            _invService.SaveInvMoveComplated(_detailDTOs, _unity, _unitofWork);                  
        }

        public string CreateMove()
        {
            //添加移库单            
            _invService.SaveInvMoveComfirm(_orderDTO, _unity, _unitofWork, InvMoveStatus.New,true);
            // The header is saved as New, and a non-empty message from the detail save becomes a
            // BusinessException, so no move id is returned on failure.
            string errorMsg = _invService.SaveInvMoveComplated(_detailDTOs, _unity, _unitofWork,"Y");
            if (!string.IsNullOrEmpty(errorMsg))
            {
                throw new BusinessException(errorMsg);
            }
            return _orderDTO.MOVE_ID;
        }

        /// <summary>
        /// 发消息
        /// </summary>
        public void SendMessage()
        {
            // Session and user are read on the calling thread and captured by the task, not read
            // inside the background work.
            string userssid = UserContext.GetUserSessionID();
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();

            //异步调用
            ScopedTask.Run((taskUnity) =>
            {
                // _orderDTO is serialized when the task runs, and the warehouse comes from the
                // task's own context.
                MessageTool.SaveEventLog("WMS", C.R("库存移动新建"), JsonConvert.JsonSerializer(_orderDTO), user, userssid, null, null, null, null, CommonMethod.GetWh(taskUnity));
            });
        }

        /// <summary>
        /// Must come before CancelAllocate; a move that is not found leaves _order null, which
        /// CheckExist rejects.
        /// </summary>
        public void SetProcessData(string moveId)
        {
            _order = _repo.Get<inv_move>(p => p.MOVE_ID == moveId);
            // Reset drops lists cached for a previous order so that DetailList reloads for this
            // one.
            Reset();
        }

        private void Reset()
        {
            _detailList = null;

            _pickDetailList = null;
        }

        /// <summary>
        /// 取消移库作业
        /// </summary>
        /// <param name="pickDetails"></param>
        public void CancelAllocate(List<inv_move_pick_detail> pickDetails)
        {
            // An empty list returns before any check, update or commit.
            if (pickDetails.Count == 0)
            {
                return;
            }

            _pickDetailList = pickDetails;

            CheckExist();

            // Only Allocated or PartAllocated orders can have their allocation cancelled;
            // cancelled and closed orders are refused first.
            CheckOrderStatus(InvMoveStatus.Allocated, InvMoveStatus.PartAllocated);

            foreach (var pick in pickDetails)
            {
                //拣配确认过则不可取消拣配
                CheckPickStatus(pick);

                // Matches on move and line; First throws if a pick points at no loaded detail
                // line.
                var moveDetail = DetailList.First(p => (p.MOVE_ID == pick.MOVE_ID && p.LINE_ID == pick.LINE_ID));
                // The entity from DetailList is changed in place, so the sums in UpdateOrderStatus
                // see the lower allocation. For example, MOVE_QTY 10 and allocated 10 with a pick
                // of 4 leaves 6, which gives PartAllocated.
                moveDetail.MOVE_ALLOCATED_QTY = moveDetail.MOVE_ALLOCATED_QTY - pick.MOVE_QTY;
                moveDetail.MOVE_STATUS_SC = GetInvMoveDetailStatus(moveDetail);
                _repo.Update(moveDetail);

                _repo.Delete<inv_move_pick_detail>(pick.GUID);
                // Records an inventory transaction of type MoveAllocate for the pick row, with the
                // amount from GetDecReduce of 0 and the pick quantity.
                _invTransRecord.ExecuteSpInventory(_unitofWork, pick, "inv_move_pick_detail", "N", InvOperationType.MoveAllocate,
                   CommonMethod.GetDecReduce( new decimal?(0),pick.MOVE_QTY));

            }
            // Runs backward, so the history row's end time is cleared. It runs before
            // UpdateOrderTotalQty, so it compares against the order's stored TOTAL_MOVE_QTY.
            UpdateOrderStatus(InvMoveStatus.Allocated, false);

            UpdateOrderTotalQty();
            // One commit covers every detail update, pick deletion, transaction record and order
            // change made above.
            _unitofWork.Commit();
        }

        /// <summary>
        /// Header totals are recomputed from the cached detail entities, so changes count only when
        /// made on those same objects.
        /// </summary>
        private void UpdateOrderTotalQty()
        {
            _order.TOTAL_MOVE_QTY = DetailList.Sum(p => p.MOVE_QTY);
            _order.TOTAL_CONFIRM_QTY = DetailList.Sum(p => p.MOVE_CONFIRM_QTY);
            _repo.Update(_order);
        }

        /// <summary>
        /// Sets the order status from detail sums and updates the history row for the given step;
        /// step is compared with the literals 20 and 30, and IsForward false clears completion.
        /// </summary>
        private void UpdateOrderStatus(int step, bool IsForward = true)
        {
            // Later lines write to this row without a null test, so a history row for this order
            // and step must exist.
            var addHis = _repo.GetByQuery<inv_move_status>(s => s.ORDER_ID == _order.MOVE_ID && s.STATUS == step).FirstOrDefault();

            bool isExecuteCompleted = false;
            bool isClearExeDate = false;

            var fromStatus = InvMoveStatus.New;
            var allocateQty = DetailList.Sum(s => s.MOVE_ALLOCATED_QTY).Value;
            var confimQty = DetailList.Sum(s => s.MOVE_CONFIRM_QTY).Value;
            var moveQty = _order.TOTAL_MOVE_QTY;
            // Confirmed quantity outranks allocation: a total of 10 with 6 allocated and 0
            // confirmed gives PartAllocated, and 2 confirmed gives PartConfirmed; a total of 0
            // meets the first test and gives Confirmed.
            if (confimQty >= moveQty)
            {
                fromStatus = InvMoveStatus.Confirmed;
            }
            else if (confimQty > 0)
            {
                fromStatus = InvMoveStatus.PartConfirmed;
            }
            else if (allocateQty >= moveQty)
                {
                    fromStatus = InvMoveStatus.Allocated;
                }
                else if (allocateQty > 0)
                {
                    fromStatus = InvMoveStatus.PartAllocated;
                }
                else fromStatus = VasStatus.New;

            // Logged before the assignment, so the entry shows the old and the new status.
            operationLogProcessor.UdfLog(new UdfOperationInfo() { BussnessId = _order.MOVE_ID, OperationModule = OperationModule.MOVE, OperationLog = string.Format("#状态变更##原状态#:{0}#变更后状态#:{1}", _order.MOVE_STATUS_SC, fromStatus) });
            _order.MOVE_STATUS_SC = fromStatus;
            switch (step)
            {
                case 20: //库存拣配完成
                    // Complete when allocated plus confirmed covers the total and is not zero;
                    // both at zero marks the begin time to be cleared when going backward.
                    isExecuteCompleted = allocateQty + confimQty > 0 && allocateQty + confimQty >= moveQty;
                    isClearExeDate = allocateQty + confimQty == 0;
                    _order.MOVE_ASSIGN_BY = _user.UserID;
                    _order.MOVE_ASSIGN_DATE = DateTime.Now;
                    break;
                case 30: //移动完成
                    isExecuteCompleted = confimQty > 0 && confimQty >= moveQty;
                    isClearExeDate = confimQty == 0;
                    _order.MOVE_CONFIRM_BY = _user.UserID;
                    _order.MOVE_CONFIRM_DATE = DateTime.Now;
                    break;
                default:
                    // Any other step counts as complete at once.
                    isExecuteCompleted = true; break;

            }
            // The begin time is set only once, on the first update for this step.
            if (addHis.EXECUTE_B_DATE == null || addHis.EXECUTE_B_DATE == DateTime.MinValue)
            {
                addHis.EXECUTE_B_DATE = DateTime.Now;
                addHis.EXECUTE_BY = _user.UserID;
            }

            if (isExecuteCompleted)
            {
                addHis.EXECUTE_E_DATE = DateTime.Now;
                addHis.EXECUTE_BY = _user.UserID;
            }

            // Going backward always ends with no end time and no executor; the begin time is also
            // dropped when the step's quantities are all zero.
            if (!IsForward)
            {
                addHis.EXECUTE_E_DATE = default(DateTime?);
                addHis.EXECUTE_BY = null;
                if (isClearExeDate)
                {
                    addHis.EXECUTE_B_DATE = default(DateTime?);
                    addHis.EXECUTE_BY = null;
                }
            }

            addHis.UPDATED_DATE = DateTime.Now;
            addHis.UPDATED_BY = _user.UserID;

            _repo.Update(addHis);
            _repo.Update(_order);
        }

        /// <summary>
        /// Confirmed is tested before allocated, and a full state needs exact equality with
        /// MOVE_QTY: MOVE_QTY 10 with 0 confirmed and 6 allocated gives PartAllocated, and 10
        /// confirmed gives Confirmed whatever is allocated.
        /// </summary>
        private int GetInvMoveDetailStatus(inv_move_detail detailModel)
        {
            if (detailModel == null) throw new BusinessException(C.R("Processor_Inv_000011"));
            CommonMethod.CheckQty(detailModel);
            if (detailModel.MOVE_CONFIRM_QTY > 0 && detailModel.MOVE_CONFIRM_QTY == detailModel.MOVE_QTY) return InvMoveStatus.Confirmed;
            if (detailModel.MOVE_CONFIRM_QTY > 0 && detailModel.MOVE_CONFIRM_QTY < detailModel.MOVE_QTY) return InvMoveStatus.PartConfirmed;
            if (detailModel.MOVE_ALLOCATED_QTY > 0 && detailModel.MOVE_ALLOCATED_QTY == detailModel.MOVE_QTY) return InvMoveStatus.Allocated;
            if (detailModel.MOVE_ALLOCATED_QTY > 0 && detailModel.MOVE_ALLOCATED_QTY < detailModel.MOVE_QTY) return InvMoveStatus.PartAllocated;
            return InvMoveStatus.New;
        }

        private void CheckPickStatus(inv_move_pick_detail pick)
        {
            // Only pick rows still in New status can be cancelled.
            if (!pick.MOVE_STATUS_SC.Equals(InvMoveStatus.New))
            {
                throw new BusinessException(C.R("Processor_Inv_000012"));
            }
        }

        private void CheckExist()
        {
            // _order is null when SetProcessData was not called or found no move.
            if (_order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// Cancelled and closed orders are always refused. With no statuses given nothing else is
        /// checked; otherwise the current status must be one of them, and the error lists their
        /// names from the MOVE_STATUS code setting.
        /// </summary>
        public void CheckOrderStatus(params int[] status)
        {
            if (_order.MOVE_STATUS_SC.Equals(CommonStatus.Cancelled) || _order.MOVE_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format(C.R("Processor_Inv_000013"),_order.MOVE_ID));
            }
            if (status.Length > 0 && !status.Contains(_order.MOVE_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Processor_Inv_000014"),_order.MOVE_ID, string.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// 设置自定义字段
        /// </summary>
        /// <param name="udf"></param>
        public void SetUdf(UDFSettingDTO udf)
        {
            // Read only by the Init overload that takes an InvMoveDTO, so it must be set before
            // that call.
            _udf = udf;
        }
    }
}
