/*
 * Handles a replenishment handover at putaway and always returns a serialized WebApiResult JSON
 * string, with "Y" on success and "N" otherwise. It checks the request fields and the target
 * location, then writes the target location onto one move detail line, zeroes that line's pick
 * detail quantities and commits. It then opens a second child container, rereads the detail and
 * marks the matching replenishment record complete. Any exception raised inside the try block,
 * including business exceptions, becomes an "N" result carrying the exception message instead of
 * propagating to the caller.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 补货交接
        /// </summary>
        public string PutawayReplenishment(string moveId, string lineId, string TransitLoc, string toloc, string skuId, decimal repqty, string uomid, WHConfigQueryDTO wh)
        {
            string moveId1 = moveId;
            string toLoc = toloc;
            string transitLoc = TransitLoc;
            string result = string.Empty;
            // The login user is read up front because its UserID is later stored as EXECUTE_BY on
            // the completed replenishment.
            DTO_LOGIN_USER_INFO loginUserInfo = UserContext.GetLoginUser();
            // The repositories, the unit of work and the location service below are all resolved
            // from this container, which is obtained for the given warehouse config.
            var childContainer = UnityTool.GetUnityContainer(ref wh);
            var _inv_moveCrud = childContainer.Resolve<CrudRepository<inv_move>>();
            var _inv_move_detailCrud = childContainer.Resolve<CrudRepository<inv_move_detail>>();
            var _inv_move_pick_detailCrud = childContainer.Resolve<CrudRepository<inv_move_pick_detail>>();
            var _locationCrud = childContainer.Resolve<CrudRepository<location>>();
            var uw = childContainer.Resolve<UnitOfWork<scmwmsContext>>();
            var _locationService = childContainer.Resolve<ILocationService>();
            // With automatic change detection off, edits are not found by scanning tracked
            // entities, so the explicit Update calls below register the changes before each
            // Commit.
            uw.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            try
            {
                // Each missing required field appends its resource message; an empty string
                // afterwards means every required field was supplied.
                string valiStr = string.Empty;
                if (moveId1 == null || string.IsNullOrWhiteSpace(moveId1))
                    valiStr += C.R("WebApiService_000317 ");
                if (transitLoc == null || string.IsNullOrWhiteSpace(transitLoc))
                    valiStr += C.R("WebApiService_000318 ");
                if (toLoc == null || string.IsNullOrWhiteSpace(toLoc))
                    valiStr += C.R("WebApiService_000319 ");
                if (skuId == null || string.IsNullOrWhiteSpace(skuId))
                    valiStr += C.R("WebApiService_000320 ");

                // For example, a blank moveId and a blank skuId produce two concatenated messages,
                // which go back as an "N" result without any database access.
                if (string.IsNullOrWhiteSpace(valiStr))
                {
                    // The target location must exist as a location row before anything is written.
                    if (_locationCrud.GetByID(toLoc) == null)
                    {
                        result = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = C.R("WebApiService_000321")
                        });
                        return result;
                    }
                    var guIdList = new List<string>();
                    //判断是否存在该商品

                    var lid = decimal.Parse(lineId);
                    // The lineId text was just parsed to a decimal, so a non-numeric value throws
                    // and ends in the catch. The scanned skuId is resolved to a SKU ID in the
                    // context of the MOVE document.
                    var skuidinfo = CommonMethod.GetSkuIDBySkuBarcode("MOVE", moveId1, null, skuId, null, wh);
                    var moveDetailList = WorkContextExtensions.CR(childContainer, _inv_move_detailCrud).GetByQuery(m => m.MOVE_ID == moveId1 && m.LINE_ID == lid && m.SKU_ID == skuidinfo);
                    inv_move_detail moveDetail = new inv_move_detail();
                    // Only the first matching detail line is used; no match throws a business
                    // exception, which is caught and returned as "N".
                    if (moveDetailList != null && moveDetailList.Count > 0)
                        moveDetail = moveDetailList[0];
                    else
                        throw new BusinessException(C.R("WebApiService_000322"));
                    // The pick details are selected by move and line only, without any SKU filter.
                    var pickDetails = WorkContextExtensions.CR(childContainer, _inv_move_pick_detailCrud).GetByQuery(s => s.MOVE_ID == moveId1 && s.LINE_ID == lid);
                    if (moveDetail != null)
                    {
                        // Each pick quantity is set to zero and queued for update, but nothing is
                        // saved until the commit below.
                        pickDetails.ForEach(a =>
                        {
                            a.QTY = 0;
                            WorkContextExtensions.CR(childContainer, _inv_move_pick_detailCrud).Update(a);
                        });
                        moveDetail.TO_LOC = toLoc;
                        // The strategy check runs after TO_LOC is set to the new location, so it
                        // validates the detail's quantity, LPN, case, lot and owner against that
                        // location. If it throws, the queued updates are never committed.
                        _locationService.LocValidateCheck(moveDetail.TO_LOC, LocStrategyOperationType.ReceivingPutaway, LocStrategyBusinessType.Replenish, new LocStrategyData()
                        {
                            Qty = moveDetail.MOVE_QTY,
                            LpnId = moveDetail.TO_LPN_ID,
                            CaseId = moveDetail.TO_CASE_ID,
                            SkuId = moveDetail.SKU_ID,
                            OwnerId = moveDetail.OWNER_ID,
                            Loc = moveDetail.TO_LOC,
                            KeyLot = moveDetail.KEY_LOT,
                            OrderId = moveDetail.MOVE_ID,
                        }, null);
                        WorkContextExtensions.CR(childContainer, _inv_move_detailCrud).Update(moveDetail);
                        // This commit saves the zeroed pick quantities and the new TO_LOC
                        // together.
                        WorkContextExtensions.CR(childContainer, uw).Commit(true);

                        if (guIdList.Count > 0)
                        {
                            string guIds = string.Join(",", guIdList.ToArray());
                            var syncResult = _invInfoService.DetailConfirm(moveId1, lineId, guIds, wh);
                            if (syncResult.Any(a => a.IS_OK == "N"))
                            {
                                throw new BusinessException(syncResult.First(f => f.IS_OK == "N").ERROR_MSG);
                            }

                        }
                        WorkContextExtensions.CR(childContainer, uw).Commit(true);

                        // A separately created child container, disposed when the block ends,
                        // supplies its own repositories and unit of work for the replenishment
                        // update.
                        using (var childContainerInner = UnityTool.GetCreateChildContainer(ref wh))
                        {
                            var workInner = (childContainerInner.WorkContext as IWmsWorkContext);
                            var _inv_move_detail_innerCrud = workInner.Resolve<CrudRepository<inv_move_detail>>();
                            var _replenishment_innerCrud = workInner.Resolve<CrudRepository<replenishment>>();
                            var _uw_inner = workInner.Resolve<UnitOfWork<scmwmsContext>>();
                            // The detail is read again through the inner repository, and its
                            // MOVE_CONFIRM_QTY and LOC drive the replenishment match. Indexing [0]
                            // throws if no row comes back.
                            moveDetail = _inv_move_detail_innerCrud.GetByQuery(m => m.MOVE_ID == moveId1 && m.LINE_ID == lid && m.SKU_ID == skuidinfo)[0];
                            // A replenishment matches when its move, from-location, transit
                            // location, owner and SKU agree and REP_QTY does not exceed the
                            // confirmed quantity. For example, REP_QTY 10 with MOVE_CONFIRM_QTY 8
                            // does not match and yields the "N" result below.
                            var replenishments =
                                 _replenishment_innerCrud.GetByQuery(s => s.MOVE_ID == moveId1 && s.FROM_LOC == moveDetail.LOC && s.TRANSIT_LOC == transitLoc && s.OWNER_ID == moveDetail.OWNER_ID && s.SKU_ID == moveDetail.SKU_ID && s.REP_QTY <= moveDetail.MOVE_CONFIRM_QTY);
                            if (replenishments.Count > 0)
                            {
                                // Only the first match is completed, even if the query returns
                                // more than one.
                                var replenishment = replenishments[0];
                                replenishment.TO_LOC = toLoc;
                                replenishment.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Conmplete.ToString();
                                // The confirmed quantity is copied from the move detail rather
                                // than taken from the repqty argument.
                                replenishment.REP_CONFIRM_QTY = moveDetail.MOVE_CONFIRM_QTY;
                                replenishment.MOVE_ID = moveDetail.MOVE_ID;
                                replenishment.EXECUTE_BY = loginUserInfo.UserID;
                                replenishment.EXECUTE_DATE = DateTime.Now;
                                _replenishment_innerCrud.Update(replenishment);

                                _uw_inner.Commit(true);

                                // In the success payload, ID is the detail's RECEIPT_ID and QTY is
                                // the confirmed quantity as text.
                                result = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new WebApiResult
                                {
                                    EXEC_RESULT = "Y",
                                    ID = moveDetail.RECEIPT_ID,
                                    STATUS = ReplenishmentStatus.Conmplete.ToString(),
                                    CHN_STATUS = C.R("WebApiService_000183"),
                                    QTY = moveDetail.MOVE_CONFIRM_QTY.ToString()
                                });
                            }
                            else
                            {
                                result = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new WebApiResult
                                {
                                    EXEC_RESULT = "N",
                                    ERROR_MSG = C.R("WebApiService_000323")
                                });
                            }
                        }
                    }
                }
                else
                {
                    result = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new WebApiResult
                    {
                        EXEC_RESULT = "N",
                        ERROR_MSG = valiStr
                    });
                }
            }
            catch (Exception ex)
            {
                // The resource prefix is joined directly to the exception text, so business
                // messages and unexpected errors both reach the caller.
                result = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new WebApiResult
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("WebApiService_000324") + ex.Message
                });
            }
            // Every path that does not return early ends here with the JSON result string.
            return result;
        }
    }
}
