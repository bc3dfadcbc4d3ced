/*
 * Handles transfer suggestions for a scanned LPN in two steps. GetInvOtransferDetails finds open
 * transfer lines for the LPN and the first empty location in an active zone. InvOtransferComplete
 * turns chosen lines into a move order, saves it, confirms it and then has
 * UpdateOtransferDetailUdf2 set the line flag OTRD_UDF2 and the header flag OTR_UDF1 to "Y". Both
 * lookups skip rows already flagged "Y", so the flags are the shared state that keeps processed
 * lines out of later results. DefaultRecommendLoc separately returns the first active location
 * that holds no inventory.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.GenOrderNoRule;
using SCM.WMS7.DTO.Enum.Other;
using Microsoft.Extensions.Logging;
using SCM.WMS7.Service.Inbound;
using Microsoft.EntityFrameworkCore;
using System.Data;
using SCM.RoleManage.DTO;
using Quantum.Framework;
using SCM.WMS7.DTO.CustomsDeclaration.Dorletix;
using SCM.Common.DTO;
using Quantum.Framework.Infrastructure;
using System.ComponentModel.DataAnnotations;
using SCM.RoleManage.DTO.Enum;
using SCM.WMS7.DTO.Print;
using JasperForm;
using Framework.Print;
using SCM.WMS7.DTO.Edit.ExtendReportField;
using SCM.WMS7.DTO.Query.ExtendReportField;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DorletixService : BaseService, IDorletixService, IAppService

    {
        /// <summary>
        /// 根据lpn获取待转移信息(新)
        /// </summary>
        /// <param name="lpn">lpn</param>
        /// <param name="isCombine">是否需要拆箱整合</param>
        /// <returns>yi:Item1 返回的结果标识 0可直接放货 1需要拆箱 -1 lpn不存在或(已关闭或已完成)或推荐库位不存在 Item2 推荐库位 Item3 [OTRANSFER_ID,LINE_ID,CaseId,批号]</returns>
        public object GetInvOtransferDetails(string lpn, int otransferStatus, bool isCombine)
        {
            // Stays empty when no zone yields an empty location, and is returned that way.
            var recommendLoc = string.Empty;    //推荐库位
            // Set from the chosen location's MAXLPNQTY; stays zero when no location is found.
            decimal loadQty = decimal.Zero;     //库位上限
            //数据来源建议单状态
            var billOstatus = _repo.GetByQuery<inv_otransfer>(c => (c.OTRANSFER_STATUS_SC == 25 || c.OTRANSFER_STATUS_SC == 30) && c.OTR_UDF1 != "Y");
            // Ids of headers in status 25 or 30 whose OTR_UDF1 is not "Y"; they bound the detail
            // query below.
            var otransIds = billOstatus.Select(c => c.OTRANSFER_ID).ToList();
            // A line must belong to those headers, match the LPN exactly and not be flagged "Y".
            // Its LOT_ATTR12 must be empty and differ from TO_LOT_ATTR12. The LPN length of at
            // least 10 lets Substring(6, 4) further down succeed.
            var invOtranferDetails = _repo.GetByQuery<inv_otransfer_detail>(c => otransIds.Contains(c.OTRANSFER_ID) && c.LPN_ID.Length >= 10 && c.LPN_ID == lpn && c.OTRD_UDF2 != "Y" && c.LOT_ATTR12 != c.TO_LOT_ATTR12&&string.IsNullOrEmpty(c.LOT_ATTR12));

            if (invOtranferDetails.Count == 0)
            {
                // With no match this returns a yi with code 0, an empty location and an empty
                // list. That shape differs from the yk returned at the end.
                return new yi<int, string, List<object>>(0, recommendLoc, new List<object>());
            }

            // Only zones with IS_ACTIVE = "Y" are loaded, and they are scanned in ZONE_ID order.
            var searchParameters = new SearchParameters();
            searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "IS_ACTIVE",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = "Y"
            });
            //查询可用的收货库位
            var zoneList = _baseInfoService.GetZoneList(searchParameters, _whModel).OrderBy(c => c.ZONE_ID).ToList();
            foreach (var item in zoneList)
            {
                // Takes the first location in the zone whose CURRENTQTY is zero.
                var locInfo = SerachZoneLoc(item.ZONE_ID).FirstOrDefault(c => c.CURRENTQTY == decimal.Zero);
                if (locInfo != null && !string.IsNullOrEmpty(locInfo.LOC))
                {
                    recommendLoc = locInfo.LOC;
                    // MAXLPNQTY.Value throws if the chosen location has no limit set.
                    loadQty = locInfo.MAXLPNQTY.Value;
                    // The first hit wins, so zones with a lower ZONE_ID take priority.
                    break;
                }
            }

            //查询可以一起拆箱的数据    拆箱库位从条件有且只有一个类型  条件1  LPN  条件2  SKU
            //建议单是否有目标LPN
            if (isCombine)
            {
                // Lines are combined only when every matched line carries a target in OTRD_UDF1;
                // if any target is empty, the original match is kept.
                if (!invOtranferDetails.Any(c => string.IsNullOrEmpty(c.OTRD_UDF1)))
                {
                    // Uses the first line's OTRANSFER_ID, so combining stays inside that one
                    // suggestion.
                    var nolpn = invOtranferDetails.First().OTRANSFER_ID;
                    var udf1lpns = invOtranferDetails.Select(c => c.OTRD_UDF1).ToList();
                    // Replaces the set with every unflagged line of that suggestion sharing any
                    // collected OTRD_UDF1 value, whatever its LPN. For example, two source LPNs
                    // with the same target are both returned. The LOT_ATTR12 conditions of the
                    // first query are not applied here.
                    invOtranferDetails = _repo.GetByQuery<inv_otransfer_detail>(c => nolpn == c.OTRANSFER_ID && c.OTRD_UDF2 != "Y" && udf1lpns.Contains(c.OTRD_UDF1) && c.LPN_ID.Length >= 10);
                }
            }
            // Each tuple holds the transfer id, the line id, four characters of the LPN from index
            // 6 and TO_LOT_ATTR03. For example, an LPN "ABCDEF1234XY" gives "1234".
            var editors = invOtranferDetails.Select(c => new yj<string, decimal, string, string>(c.OTRANSFER_ID, c.LINE_ID, c.LPN_ID.Substring(6, 4), c.TO_LOT_ATTR03)).ToList();
            // Item1 is the line count, so any match gives a positive code; Item3 is the location's
            // LPN limit.
            return new yk<int, string, decimal, List<yj<string, decimal, string, string>>>(editors.Count, recommendLoc, loadQty, editors);
        }

        /// <summary>
        /// 转移完成
        /// </summary>
        /// <param name="invOtransferDetailEditDTO">转移单明细</param>
        /// <param name="adviseLoc">建议库位</param>
        /// <returns>结果</returns>
        public string InvOtransferComplete(List<InvOtransferDetailEditDTO> invOtransferDetailEditDTOs, string adviseLoc)
        {

            // All submitted lines are taken to belong to the first entry's transfer; an empty list
            // makes First() throw.
            var otransferId = invOtransferDetailEditDTOs.First().OTRANSFER_ID;
            // The header supplies the warehouse, target owner and target SKU owner for the move
            // header.
            var inv_otransferEntity = _repo.GetByID<inv_otransfer>(otransferId);
            var lineIds = invOtransferDetailEditDTOs.Select(c => c.LINE_ID).ToList();
            // Only the LINE_IDs are taken from the DTOs; every other move value comes from the
            // stored lines.
            var invOtransferDetailEntitys = _repo.GetByQuery<inv_otransfer_detail>(c => otransferId == c.OTRANSFER_ID && lineIds.Contains(c.LINE_ID));

            if (invOtransferDetailEntitys.Count == 0)
            {
                throw new BusinessException(C.R("未查询到转移明细,请检查!"));
            }
            //移库号
            var moveId = NextNumGenService.GetInstance().GenNextNumStr("INV_MOVE", _whModel.WH_GID);
            //获取移库单头
            InvMoveEditDTO invMoveEditDTO = new InvMoveEditDTO
            {
                WH_ID = inv_otransferEntity.WH_ID,
                OWNER_ID = inv_otransferEntity.TO_OWNER_ID,
                MOVE_ID = moveId,
                MOVE_STATUS_SC = InvMoveStatus.New,
                MOVE_MODE_SC = "RFMove",
                MOVE_TYPE_SC = "Normal",
                MOVE_REASON_SC = "Optimize",
                MOVE_DATE = DateTime.Now,
                SERIAL_CONTROL = "",
                SKU_OWNER_ID = inv_otransferEntity.TO_SKU_OWNER_ID,
            };
            AutoFillModelData(invMoveEditDTO);
            var invMoveDetailEditDTOList = new List<InvMoveDetailEditDTO>();
            // Move lines are numbered from 1 in the order the entities are returned.
            int i = 1;
            // Each transfer line becomes one move line from its current LOC to adviseLoc. It keeps
            // its LPN, moves TO_OTRANSFER_QTY with the target SKU and owner, and copies the source
            // lot attributes.
            foreach (var invOtransferDetail in invOtransferDetailEntitys)
            {
                //赋值
                InvMoveDetailEditDTO invMoveDetailEditDTO = new InvMoveDetailEditDTO
                {
                    MOVE_ID = moveId,
                    LOC = invOtransferDetail.LOC,
                    TO_LOC = adviseLoc,
                    LPN_ID = invOtransferDetail.LPN_ID,
                    TO_LPN_ID = invOtransferDetail.LPN_ID,
                    CASE_ID = invOtransferDetail.CASE_ID,
                    TO_CASE_ID = invOtransferDetail.TO_CASE_ID,
                    SKU_ID = invOtransferDetail.TO_SKU_ID,
                    OWNER_ID = invOtransferDetail.TO_OWNER_ID,
                    MOVE_QTY = invOtransferDetail.TO_OTRANSFER_QTY,

                    //序列号数据类型
                    IS_SERIAL = _inboundFunction.checkSerailControl(_unity, invOtransferDetail.OWNER_ID, invOtransferDetail.SKU_ID),
                    LOT_ATTR01 = invOtransferDetail.LOT_ATTR01,
                    LOT_ATTR02 = invOtransferDetail.LOT_ATTR02,
                    LOT_ATTR03 = invOtransferDetail.LOT_ATTR03,
                    LOT_ATTR04 = invOtransferDetail.LOT_ATTR04,
                    LOT_ATTR05 = invOtransferDetail.LOT_ATTR05,
                    LOT_ATTR06 = invOtransferDetail.LOT_ATTR06,
                    LOT_ATTR07 = invOtransferDetail.LOT_ATTR07,
                    LOT_ATTR08 = invOtransferDetail.LOT_ATTR08,
                    LOT_ATTR09 = invOtransferDetail.LOT_ATTR09,
                    LOT_ATTR10 = invOtransferDetail.LOT_ATTR10,
                    LOT_ATTR11 = invOtransferDetail.LOT_ATTR11,
                    LOT_ATTR12 = invOtransferDetail.LOT_ATTR12,
                    LOT_ATTR13 = invOtransferDetail.LOT_ATTR13,
                    LOT_ATTR14 = invOtransferDetail.LOT_ATTR14,
                    LOT_ATTR15 = invOtransferDetail.LOT_ATTR15
                };
                invMoveDetailEditDTOList.Add(invMoveDetailEditDTO);
                // Setting the number after Add still takes effect, because the list holds the same
                // object.
                invMoveDetailEditDTO.LINE_ID = i++;
            }
            ///如果LPN相同 拦截
            if (invMoveDetailEditDTOList.Where(n => n.LOC.Equals(n.TO_LOC) && n.LPN_ID.Equals(n.TO_LPN_ID) && n.CASE_ID.Equals(n.TO_CASE_ID)).ToList().Any())
            {
                // LPN_ID always equals TO_LPN_ID here, so this fires when a line already sits at
                // adviseLoc with an unchanged case id.
                throw new BusinessException(C.R("InvInfoService_000376"));
            }
            var locsids = invMoveDetailEditDTOList.Select(s => s.TO_LOC).Distinct().ToList();

            _repo.GetByQuery<location>(q => locsids.Contains(q.LOC));

            var service = _unity.Resolve<ILocationService>();
            foreach (var item in invMoveDetailEditDTOList)
            {
                // Every line is checked against the target location's strategy for an inner move
                // before anything is saved.
                service.LocValidateCheck(item.TO_LOC, LocStrategyOperationType.Move, LocStrategyBusinessType.ForInner, new LocStrategyData
                {
                    Qty = item.MOVE_QTY,
                    LpnId = item.TO_LPN_ID,
                    CaseId = item.TO_CASE_ID,
                    SkuId = item.SKU_ID,
                    OwnerId = item.OWNER_ID,
                    Loc = item.TO_LOC,
                    KeyLot = item.KEY_LOT,
                    OrderId = item.MOVE_ID
                });
            }
            try
            {
                // Saving runs in order: header, then details, then confirm. A non-empty string
                // here means the header save failed.
                var result = _invInfoService.SaveInvMove(invMoveEditDTO, _whModel);
                if (!String.IsNullOrEmpty(result))
                {
                    throw new BusinessException(C.R(result));
                }
                // If any detail fails, the header just saved is deleted so no empty move order
                // remains. Errors from that delete are only logged, and the first detail error is
                // raised.
                var ressult = _invInfoService.SaveInvMoveInfo("", invMoveDetailEditDTOList, null, "Y", _whModel);
                if (ressult.Any(c => c.IS_OK != "Y"))
                {
                    if (!string.IsNullOrWhiteSpace(invMoveEditDTO.MOVE_ID))
                    {
                        // The id is split on commas; here it holds the single generated move id.
                        var moveIds = invMoveEditDTO.MOVE_ID.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                        var moveIdArrs = moveIds.Select(s => new object[] { s }).ToList();
                        try
                        {
                            _invInfoService.DeleteInvMove(moveIdArrs, _whModel);
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError(ex);
                        }
                    }

                    throw new BusinessException(C.R(ressult.First(c => c.IS_OK != "Y").ERROR_MSG));
                }
                // Confirm executes the move; the first failing entry's message is raised, and the
                // saved move is not deleted at this step.
                var resultMsg = _invInfoService.Confirm(moveId, _whModel);
                if (resultMsg.Any(c => c.IS_OK != "Y"))
                {
                    throw new BusinessException(C.R(resultMsg.First(c => c.IS_OK != "Y").ERROR_MSG));
                }
                // After confirmation this selects open lines on the moved LPNs and SKUs, grouped
                // by transfer id. That can include lines of other open suggestions with those
                // LPNs, not only the submitted ones.
                var lpns = invMoveDetailEditDTOList.Select(c => c.LPN_ID).Distinct().ToList();
                var skuIds = invMoveDetailEditDTOList.Select(c => c.SKU_ID).Distinct().ToList();
                //查询READY状态的
                var billOstatus = _repo.GetByQuery<inv_otransfer>(c => (c.OTRANSFER_STATUS_SC == 25 || c.OTRANSFER_STATUS_SC == 30) && c.OTR_UDF1 != "Y");
                var otransIds = billOstatus.Select(c => c.OTRANSFER_ID).ToList();

                var dic = _repo.GetByQuery<inv_otransfer_detail>(c => otransIds.Contains(c.OTRANSFER_ID) && skuIds.Contains(c.TO_SKU_ID) && c.LPN_ID.Length >= 10 && lpns.Contains(c.LPN_ID) && c.OTRD_UDF2 != "Y")
                    .GroupBy(c => c.OTRANSFER_ID).ToDictionary(x => x.Key, x => x.Select(c => c.LINE_ID).ToList());

                UpdateOtransferDetailUdf2(dic);
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Every exception, including the BusinessExceptions thrown above, is rewrapped
                // with its message passed through C.R.
                throw new BusinessException(C.R(ex.Message));
            }
        }


        /// <summary>
        /// 更新保税仓转移状态
        /// </summary>
        private void UpdateOtransferDetailUdf2(Dictionary<string, List<decimal>> dic)
        {
            // One transaction covers all the per-transfer commits, so a later failure rolls back
            // flags already written.
            using var tx = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                var udfValue = "Y";
                foreach (var item in dic)
                {
                    var otransferId = item.Key;
                    var lineIds = item.Value;
                    // Transfers with an empty line list are skipped.
                    if (lineIds.Count > 0)
                    {
                        // Loads all lines of the transfer, flags the selected ones and commits, so
                        // the check below reads the saved flags.
                        var dataSourcecs = _repo.GetQueryableByQuery<inv_otransfer_detail>(c => c.OTRANSFER_ID == otransferId);
                        dataSourcecs.Where(c => lineIds.Contains(c.LINE_ID)).ForEach(c =>
                        {
                            c.OTRD_UDF2 = udfValue;
                        });

                        _unitofWork.Commit();
                        // When no line of the transfer is left unflagged, the header gets OTR_UDF1
                        // = "Y", which drops it from the status queries.
                        if (!dataSourcecs.Any(c => c.OTRD_UDF2 != udfValue))
                        {
                            var otransferEntity = _repo.GetByID<inv_otransfer>(otransferId);
                            otransferEntity.OTR_UDF1 = udfValue;
                            _unitofWork.Commit();
                        }
                    }
                }
                tx.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // Pending changes are reset before the rollback. A failure during cleanup is
                    // only logged at debug level, and the original error is still thrown.
                    _unitofWork.Reset();
                    tx.Rollback();
                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }
                throw new BusinessException(C.R(ex.Message));
            }
        }

        /// <summary>
        /// 只推 可用库位
        /// </summary>
        public string DefaultRecommendLoc(string lot, decimal currentqty, bool isnextloc, string nowloc)
        {
            // Returned empty when every candidate location holds inventory.
            string resultLoc = string.Empty;
            var userid = UserContext.GetLoginUser().UserID;
            // Candidates are active, not of usage CollectLoc, and have LOCATION_UDF3 null or equal
            // to the logged-in user's id; they are ordered by LOC.
            var locations = _repo.GetByQuery<SCM.WMS7.Model.Models.location>(x => x.IS_ACTIVE == "Y" && x.LOC_USAGE_SC != "CollectLoc" && (x.LOCATION_UDF3 == null || x.LOCATION_UDF3 == userid)).OrderBy(c => c.LOC).ToList();//存储
            var locationIds = locations.Select(c => c.LOC).ToList();
            // Inventory for all candidates is fetched in one query, then checked in memory.
            var invDatas = _repo.GetByQuery<SCM.WMS7.Model.Models.vinventory>(x => locationIds.Contains(x.LOC));//库存数据
            foreach (var item in locations)
            {
                // The first location with no vinventory row wins. For example, with A01 holding
                // stock and A02 empty, A02 is returned.
                var hasInvData = invDatas.Any(x => x.LOC == item.LOC);//判断该库位是否有库存
                if (hasInvData == false)
                {
                    resultLoc = item.LOC;
                    break;
                }
            }

            return resultLoc;
        }
    }

}
