/*
 * Moves serial-tracked stock by building an inventory move order from a list of serial
 * identifiers, and provides guard helpers that check the state of a move order held in instance
 * fields. InvMoveBySerial validates the serials and matches them to available inventory rows by
 * owner, SKU, location, LPN, case and lot. It then builds one detail line per visited inventory
 * row and one serial detail per matched serial, checks the target locations, and saves everything
 * in one database transaction. When IsOnlyCreateOrder is "Y" the order is saved as new only;
 * otherwise it is saved as confirmed and the serial records are moved to their target location,
 * case and LPN. The check helpers read _order, Details, _sysCode, _unity and _invcommonMethod, so
 * those fields must be set before the helpers are called, and the helpers report failure by
 * throwing BusinessException.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.UnityManager.Interface;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Dapper;
using Quantum.FrameWorkCore.Dapper.Model;
using Quantum.FrameWorkCore.DataAccess;
using Quantum.FrameWorkCore.DataAccess.Model;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FTPEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.LogEx;
using Quantum.FrameWorkCore.PropertyFilterEx;
using Quantum.FrameWorkCore.SGCConfigEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebApi;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud;
using SCM.Contract.Configration.DTO.SysCodeDetail;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Validation failures come back as a SyncResult with IS_OK "N" and a localized message,
        /// and success returns IS_OK "Y" with DATA_ID set to the new move number. A line whose
        /// source equals its target throws BusinessException outside the try block, so that case
        /// reaches the caller as an exception instead.
        /// </summary>
        public SyncResult InvMoveBySerial(InvSerialMoveListDTO serialDto, WHConfigQueryDTO wh, string IsOnlyCreateOrder = "Y")
        {
            SyncResult result = new SyncResult();
            // wh is passed by ref, so the container lookup may replace it, and every later use
            // reads whatever value it leaves.
            IWmsWorkContext api = UnityTool.GetUnityContainer(ref wh);
            CrudRepositoryBase repository = api.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> unitOfWork = api.Resolve<UnitOfWork<scmwmsContext>>();
            if (serialDto.SERIAL_NO_LIST == null || serialDto.SERIAL_NO_LIST.Count <= 0)
            {
                return new SyncResult { IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000419") };
            }
            // The SERIAL_NO_LIST entries are looked up as SERIAL_GUID keys after duplicates are
            // removed. Identifiers with no record are dropped without error, so serials may hold
            // fewer rows than the list.
            List<inv_serial> serials = repository.GetByIDs<inv_serial>(c => c.SERIAL_GUID, serialDto.SERIAL_NO_LIST.Distinct().ToList(), false);
            if (serials.Count == 0)
            {
                return new SyncResult { IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000419") };
            }
            // All serials must share one owner because the move header carries a single OWNER_ID.
            if (serials.Select(c => c.OWNER_ID).Distinct().Count() > 1)
            {
                return new SyncResult { IS_OK = "N", ERROR_MSG = C.R("InvMoveOrderService_00012") };
            }
            // Only serials in status 10 may move, and a single serial in any other status rejects
            // the whole request.
            if (serials.Any(c => c.SERIAL_STATUS != 10))
            {
                return new SyncResult { IS_OK = "N", ERROR_MSG = C.R("InvMoveOrderService_00013") };
            }
            // An optional LOC must name an existing active location.
            if (!string.IsNullOrEmpty(serialDto.LOC))
            {
                if (!repository.GetQueryableByQuery<location>(c => c.LOC == serialDto.LOC && c.IS_ACTIVE == "Y", false).Any())
                {
                    return new SyncResult { IS_OK = "N", ERROR_MSG = C.R("InvMoveOrderService_00014") };
                }
            }
            // The quantity is the raw list count, duplicates included, not the number of records
            // found.
            serialDto.MOVE_QTY = serialDto.SERIAL_NO_LIST.Count;
            if (serialDto.MOVE_QTY <= 0m)
            {
                return new SyncResult { IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000409") };
            }

            SearchParameters searchParams = new SearchParameters();
            if (serials != null && serials.Count > 0)
            {
                // Each key field is filtered on its own against the set of values taken from the
                // serials. A row can therefore match a mix of owner, SKU, location, LPN, case and
                // lot that no single serial has.
                searchParams.QueryModel.Items.Add(new ConditionItem { Field = "OWNER_ID", Method = QueryMethod.StdIn, Value = serials.Select(s => s.OWNER_ID).Distinct().ToArray() });
                searchParams.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.StdIn, Value = serials.Select(s => s.SKU_ID).Distinct().ToArray() });
                searchParams.QueryModel.Items.Add(new ConditionItem { Field = "LOC", Method = QueryMethod.StdIn, Value = serials.Select(s => s.LOC).Distinct().ToArray() });
                searchParams.QueryModel.Items.Add(new ConditionItem { Field = "LPN_ID", Method = QueryMethod.StdIn, Value = serials.Select(s => s.LPN_ID).Distinct().ToArray() });
                searchParams.QueryModel.Items.Add(new ConditionItem { Field = "CASE_ID", Method = QueryMethod.StdIn, Value = serials.Select(s => s.CASE_ID).Distinct().ToArray() });
                searchParams.QueryModel.Items.Add(new ConditionItem { Field = "LOT", Method = QueryMethod.StdIn, Value = serials.Select(s => s.LOT).Distinct().ToArray() });
            }
            IQueryable<vinventory> re = unitOfWork.DataContext.vinventory.Where(searchParams.QueryModel, "");
            // Only rows with positive available quantity count, and sorting by INV_QTY ascending
            // makes the allocation loop use the smaller stock rows first.
            List<vinventory> inventories = re.Where(w => w.AVAILABLE_QTY > 0).Distinct().ToList();
            List<InvQueryDTO> invList = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(inventories).OrderBy(q => q.INV_QTY).ToList();
            // Example: 4 serials requested but the matched rows offer 3 usable units, so the
            // request is refused and the message reports 3.
            decimal usableQty = invList.Sum(q => q.USABLE_QTY);
            decimal remainQty = serialDto.MOVE_QTY;
            if (usableQty < remainQty)
            {
                return new SyncResult { IS_OK = "N", ERROR_MSG = C.R("QR数据和库存信息不匹配,库存数量(" + usableQty.ToString() + ")不足，不能移动") };
            }

            string moveId = "";
            if (wh == null)
            {
                moveId = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", (WHConfigQueryDTO)null);
            }
            else
            {
                moveId = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", wh);
            }
            // invList cannot be empty here, because usableQty is at least MOVE_QTY, which is at
            // least 1.
            string ownerId = invList[0].OWNER_ID;
            owner ownerInfo = repository.GetByID<owner>(ownerId);
            // IsOnlyCreateOrder "Y" makes the header New, and any other value makes it Confirmed.
            InvMoveEditDTO invmovedto = new InvMoveEditDTO
            {
                WH_ID = wh.WH_GID,
                OWNER_ID = ownerId,
                MOVE_ID = moveId,
                MOVE_STATUS_SC = IsOnlyCreateOrder == "Y" ? InvMoveStatus.New : InvMoveStatus.Confirmed,
                MOVE_MODE_SC = "RFMove",
                MOVE_TYPE_SC = "Normal",
                MOVE_REASON_SC = "Optimize",
                MOVE_DATE = DateTime.Now,
                SERIAL_CONTROL = ownerInfo.SERIAL_CONTROL,
                SKU_OWNER_ID = ownerId
            };
            AutoFillModelData(invmovedto, true);

            List<InvMoveDetailEditDTO> details = new List<InvMoveDetailEditDTO>();
            List<inv_move_serial_detail> serialDetails = new List<inv_move_serial_detail>();
            api.Resolve<InboundFunction>();
            int lineNo = 1;
            foreach (InvQueryDTO invDTO in invList)
            {
                // Rows are visited in INV_QTY order while remainQty is positive, and once it
                // reaches zero the remaining rows are skipped.
                if (remainQty > 0m)
                {
                    InvMoveDetailEditDTO detailDto = new InvMoveDetailEditDTO();
                    WmsAutoMapper.Mapper.Map(invDTO, detailDto);
                    // moveQty is the smaller of the remainder and the row's usable quantity, and
                    // remainQty drops by that same amount.
                    decimal moveQty = remainQty >= invDTO.USABLE_QTY ? invDTO.USABLE_QTY : remainQty;
                    remainQty = remainQty >= invDTO.USABLE_QTY ? remainQty - invDTO.USABLE_QTY : 0m;
                    detailDto.MOVE_QTY = moveQty;
                    if (IsOnlyCreateOrder != "Y")
                    {
                        detailDto.MOVE_CONFIRM_QTY = moveQty;
                    }
                    // Empty target fields fall back to the source row's values, so a request can
                    // change only some of location, case and LPN.
                    detailDto.TO_LOC = string.IsNullOrEmpty(serialDto.TO_LOC) ? invDTO.LOC : serialDto.TO_LOC;
                    detailDto.TO_CASE_ID = string.IsNullOrEmpty(serialDto.TO_CASE_ID) ? invDTO.CASE_ID : serialDto.TO_CASE_ID;
                    detailDto.TO_LPN_ID = string.IsNullOrEmpty(serialDto.TO_LPN_ID) ? invDTO.LPN_ID : serialDto.TO_LPN_ID;
                    detailDto.MOVE_ID = moveId;
                    detailDto.IS_SERIAL = "Y";
                    // Serials are paired with this row only on an exact match of all six keys, so
                    // a row can end up with zero serials and a zero quantity.
                    List<inv_serial> matchedSerials = serials.Where(w => w.OWNER_ID == invDTO.OWNER_ID && w.SKU_ID == invDTO.SKU_ID && w.LOC == invDTO.LOC && w.LPN_ID == invDTO.LPN_ID && w.CASE_ID == invDTO.CASE_ID && w.LOT == invDTO.LOT).ToList();
                    detailDto.SERIAL_QTY = matchedSerials.Count;
                    // Past the first check SERIAL_NO_LIST is never empty, so this block runs for
                    // every visited row. The quantities become the matched serial count, and
                    // remainQty becomes the previous remainder minus that count. Example: a
                    // remainder of 3, usable 5 and 2 matched serials gives moveQty 3 and remainder
                    // 0, then 0 + 3 - 2 = 1, so the next row is still visited.
                    if (serialDto.SERIAL_NO_LIST != null && serialDto.SERIAL_NO_LIST.Count > 0)
                    {
                        detailDto.MOVE_QTY = matchedSerials.Count;
                        detailDto.MOVE_CONFIRM_QTY = matchedSerials.Count;
                        remainQty = remainQty + moveQty - matchedSerials.Count;
                    }
                    details.Add(detailDto);
                    // Lines are numbered from 1 in visit order, and the serial details below copy
                    // LINE_ID to link back to their line.
                    detailDto.LINE_ID = lineNo++;
                    foreach (inv_serial serial in matchedSerials)
                    {
                        // Location, SKU and owner come from the serial itself, while case, LPN,
                        // lot and all targets come from the detail line.
                        inv_move_serial_detail serialDetail = new inv_move_serial_detail
                        {
                            GUID = CommonMethod.GenerateGUID(),
                            LINE_ID = detailDto.LINE_ID,
                            CASE_ID = detailDto.CASE_ID,
                            LPN_ID = detailDto.LPN_ID,
                            LOC = serial.LOC,
                            SKU_ID = serial.SKU_ID,
                            OWNER_ID = serial.OWNER_ID,
                            SKU_NAME = serial.SKU_NAME,
                            MOVE_ID = moveId,
                            SERIAL_NO = serial.SERIAL_NO,
                            TO_LOC = detailDto.TO_LOC,
                            TO_CASE_ID = detailDto.TO_CASE_ID,
                            TO_LPN_ID = detailDto.TO_LPN_ID,
                            LOT = detailDto.LOT
                        };
                        AutoFillModelData(serialDetail, true);
                        serialDetails.Add(serialDetail);
                    }
                }
            }

            UnitOfWork<scmwmsContext> saveUnitOfWork = api.Resolve<UnitOfWork<scmwmsContext>>();
            // A line whose location, LPN and case all equal their targets moves nothing, and any
            // such line aborts the whole move. This also happens when no target is given at all,
            // because the targets then default to the source values.
            if (details.Where(n => string.Equals(n.LOC, n.TO_LOC) && string.Equals(n.LPN_ID, n.TO_LPN_ID) && string.Equals(n.CASE_ID, n.TO_CASE_ID)).ToList().Any())
            {
                throw new BusinessException(C.R("InvInfoService_000376"));
            }
            List<string> locsids = details.Select(s => s.TO_LOC).Distinct().ToList();
            repository.GetByQuery<location>(q => locsids.Contains(q.LOC), true, false);
            ILocationService locationService = api.Resolve<ILocationService>();
            foreach (InvMoveDetailEditDTO detail in details)
            {
                // Each target location is checked by the location strategy for an inventory move,
                // using the line's quantity, SKU, owner, lot and target containers.
                locationService.LocValidateCheck(detail.TO_LOC, LocStrategyOperationType.Move, LocStrategyBusinessType.InvMove, new LocStrategyData
                {
                    Qty = detail.MOVE_QTY,
                    LpnId = detail.TO_LPN_ID,
                    CaseId = detail.TO_CASE_ID,
                    SkuId = detail.SKU_ID,
                    OwnerId = detail.OWNER_ID,
                    Loc = detail.TO_LOC,
                    KeyLot = detail.KEY_LOT,
                    OrderId = detail.MOVE_ID
                }, null);
            }

            // All saves below go through saveUnitOfWork inside this transaction. Any exception
            // rolls it back, and its message is returned in the result instead of being rethrown.
            var transaction = saveUnitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                // The session ID and user are read here on the calling thread and captured by the
                // logging tasks below.
                string userssid = UserContext.GetUserSessionID();
                DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                if (serialDetails.Any())
                {
                    saveUnitOfWork.DataContext.inv_move_serial_detail.AddRange(serialDetails);
                }
                // On the new-only path the header is saved with status 10 and the lines are passed
                // with IsOnlyCreateOrder "Y". The serial records keep their current location.
                if (IsOnlyCreateOrder == "Y")
                {
                    SaveInvMoveComfirm(invmovedto, api, saveUnitOfWork, 10, true);
                    SaveInvMoveComplated(details, api, saveUnitOfWork, IsOnlyCreateOrder, "N", null);
                    ScopedTask.Run((IWmsWorkContext taskUnity) =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("库存移动新建"), JsonConvert.JsonSerializer(invmovedto, false), user, userssid, null, null, null, null, wh, false, false);
                    });
                }
                else
                {
                    // On the confirmed path the total is summed from the lines, whose confirm
                    // quantities hold the matched serial counts.
                    invmovedto.TOTAL_CONFIRM_QTY = details.Sum(s => s.MOVE_CONFIRM_QTY);
                    SaveInvMoveComfirm(invmovedto, api, saveUnitOfWork, InvMoveStatus.Confirmed, true);
                    SaveInvMoveComplated(details, api, saveUnitOfWork, "N", "N", null);
                    // A serial's location, case and LPN are overwritten only where the request
                    // gave a target, and CARTON_NUMBER follows the case ID.
                    foreach (inv_serial serial in serials)
                    {
                        if (!string.IsNullOrEmpty(serialDto.TO_LOC))
                        {
                            serial.LOC = serialDto.TO_LOC;
                        }
                        if (!string.IsNullOrEmpty(serialDto.TO_CASE_ID))
                        {
                            serial.CASE_ID = serialDto.TO_CASE_ID;
                            serial.CARTON_NUMBER = serialDto.TO_CASE_ID;
                        }
                        if (!string.IsNullOrEmpty(serialDto.TO_LPN_ID))
                        {
                            serial.LPN_ID = serialDto.TO_LPN_ID;
                        }
                        repository.Update(serial);
                    }
                    ScopedTask.Run((IWmsWorkContext taskUnity) =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("库存移动新建"), JsonConvert.JsonSerializer(invmovedto, false), user, userssid, null, null, null, null, wh, false, false);
                    });
                }
                // IS_OK is set before the commits, so if either commit throws, the catch resets it
                // to "N".
                result.DATA_ID = moveId;
                result.IS_OK = "Y";
                // The unit of work commits its changes first, and only then is the database
                // transaction committed.
                saveUnitOfWork.Commit(true);
                transaction.Commit();
                result.ERROR_MSG = C.R("InvInfoService_000421");
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                result.IS_OK = "N";
                result.ERROR_MSG = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Sets the starting status and clears both the current and the previous process
        /// references.
        /// </summary>
        private void ResetProcess(int orgStatus)
        {
            _orgStatus = orgStatus;
            _process = null;
            _prevProcess = null;
        }

        /// <summary>
        /// Guards the other checks that read _order, so it should run before them.
        /// </summary>
        protected void CheckExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// A closed order is always rejected. With no statuses passed, that is the only check;
        /// otherwise MOVE_STATUS_SC must be one of the given values, and the message lists their
        /// display names from _sysCode.
        /// </summary>
        public void CheckOrderStatus(params int[] status)
        {
            if (_order.MOVE_STATUS_SC.Equals(InvMoveStatus.Closed))
            {
                throw new BusinessException(string.Format(C.R("Inv_000136"), _sysCode.GetDetailName(CommonStatus.Closed.ToString())));
            }
            if (status.Length != 0 && !status.Contains(_order.MOVE_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Inv_000140"), string.Join(",", status.Select((int n) => _sysCode.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// Passes the current order's MOVE_ID and the flow status to the shared transfer-status
        /// check, with IsForward unchanged.
        /// </summary>
        private void CheckFlow(int flowStatus, bool IsForward = false)
        {
            _invcommonMethod.CheckInvTransferStatus(_unity, _order.MOVE_ID, flowStatus, IsForward, null);
        }

        private void CheckMoveDetail()
        {
            if (Details == null || Details.Count == 0)
            {
                throw new BusinessException(C.R("Inv_000215"));
            }
        }

        /// <summary>
        /// A line that already has a physical actual source or target location recorded cannot be
        /// allocated manually.
        /// </summary>
        private void CheckMoveDetailCanManualAllocate(inv_move_detail moveDetail)
        {
            if (!string.IsNullOrEmpty(moveDetail.PHYSICS_ACTUAL_LOC) || !string.IsNullOrEmpty(moveDetail.PHYSICS_ACTUAL_TO_LOC))
            {
                throw new BusinessException(C.R("InvMoveOrderService_00015"));
            }
        }

        /// <summary>
        /// Takes the PickTask lock for the current warehouse with related-condition checking on.
        /// The using declaration disposes the proxy when the method returns.
        /// </summary>
        private void CheckWavePickTaskDoing()
        {
            using FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask", null, default(decimal?));
            quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(_unity));
            quantumLockManagerProxy.SetRelatedCondition(true);
            quantumLockManagerProxy.Lock();
        }
    }
}
