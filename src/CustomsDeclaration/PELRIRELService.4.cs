/*
 * Validates pallet and location input for four move types, lists the stock a move would take, and
 * starts a move by recording an outbound port on each pallet and queuing a JSON move message.
 * CYMoveCheck holds all the input rules and throws BusinessException on the first failure.
 * CYMoveGetInv and CYMoveLpnOut call it once per side of the move, so each call checks just one
 * pallet or one location. CYMoveLpnOut then calls CYMoveLpnOutMessage for each pallet, which saves
 * the port to LPN_UDF3, commits, and only then hands the message to an asynchronous send. All data
 * access goes through the shared _repo and _unitofWork.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.Framework;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.CommonModels.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Io;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Foundation;
using SCM.WMS7.DTO.CommonDTO;
using SCM.WMS7.DTO.View;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.WMOS;
using SCM.WMS7.Contract.FileService;
using SCM.Configration.DTO.Query;
using SCM.WMS7.DTO.Api.PELRIREL;
using SCM.WMS7.DTO.Api.WmsLnev3;
using SCM.WMS7.DTO.Api.FccWave;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.CommonModels;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {
        /// <summary>
        /// 库存移动校验
        /// </summary>
        /// <returns></returns>
        public string CYMoveCheck(string loc, string from_lpn, string to_lpn, string type)
        {
            // Never assigned below: the method reports failure only by throwing, and it returns an
            // empty string on success, also for a type that matches no case.
            var retMessage = string.Empty;
            switch (type)
            {
                case "LiKuTOLiKu":
                    {
                        var lpn = string.Empty;
                        var message = string.Empty;
                        // Either pallet may be given, and a call with neither is rejected before
                        // any lookup.
                        if (string.IsNullOrEmpty(from_lpn) && string.IsNullOrEmpty(to_lpn))
                        {
                            throw new BusinessException(C.R("托盘码为空"));
                        }
                        if (!string.IsNullOrEmpty(from_lpn))
                        {
                            lpn = from_lpn;
                            message = C.R("来源");
                        }
                        // This is checked after from_lpn, so when both are given only the target
                        // pallet is checked. CYMoveLpnOut therefore passes one side per call so
                        // that each pallet gets checked.
                        if (!string.IsNullOrEmpty(to_lpn))
                        {
                            lpn = to_lpn;
                            message = C.R("目标");
                        }
                        // The pallet must exist and hold inventory, and that inventory's location
                        // must be of the double category. The message variable puts the failing
                        // side into the error text.
                        var lpnObj = _repo.GetByID<Model.Models.lpn>(lpn);
                        if (lpnObj == null)
                        {
                            throw new BusinessException(C.R(message + "托盘码不存在"));
                        }
                        var invObj = _repo.GetByQuery<vinventory>(p => p.LPN_ID == lpn).FirstOrDefault();

                        if (invObj == null)
                        {
                            throw new BusinessException(C.R(message + "托盘码库存不存在"));
                        }
                        // Only the location of the first inventory row found is tested, so a
                        // pallet whose rows span several locations passes if that row does.
                        var cateObj = _repo.GetByQuery<Model.Models.location>(a => a.LOC_CATEGORY_SC == SysCodeConst.CategoryLoc_Double && a.LOC == invObj.LOC).FirstOrDefault();
                        if (cateObj == null)
                        {
                            throw new BusinessException(C.R("入库的" + message + "托盘码有误"));
                        }
                        break;
                    }
                case "LiKuTOPingKu":
                    {
                        var from_lpn_p = string.Empty;
                        var message = C.R("来源");
                        // The source pallet and the flat location are each optional here, but not
                        // both. CYMoveLpnOut calls once with only the pallet and once with only
                        // loc, which makes both required in that path.
                        if (string.IsNullOrEmpty(from_lpn) && string.IsNullOrEmpty(loc))
                        {
                            throw new BusinessException(C.R("来源托盘码和库位为空"));
                        }
                        // These are the same three checks as in the double-to-double case: the
                        // pallet exists, has stock, and stands in a double-category location.
                        if (!string.IsNullOrEmpty(from_lpn))
                        {
                            from_lpn_p = from_lpn;
                            var lpnObj = _repo.GetByID<Model.Models.lpn>(from_lpn_p);
                            if (lpnObj == null)
                            {
                                throw new BusinessException(C.R(message + "托盘码不存在"));
                            }
                            var invObj = _repo.GetByQuery<vinventory>(p => p.LPN_ID == from_lpn_p).FirstOrDefault();

                            if (invObj == null)
                            {
                                throw new BusinessException(C.R(message + "托盘码库存不存在"));
                            }
                            var cateObj = _repo.GetByQuery<Model.Models.location>(a => a.LOC_CATEGORY_SC == SysCodeConst.CategoryLoc_Double && a.LOC == invObj.LOC).FirstOrDefault();
                            if (cateObj == null)
                            {
                                throw new BusinessException(C.R("入库的" + message + "托盘码有误"));
                            }
                        }
                        // loc need not hold any stock; it only has to be a flat-category location.
                        if (!string.IsNullOrEmpty(loc))
                        {
                            //入库平库只允许 CategoryLoc_Flat
                            var cateObj = _repo.GetByQuery<Model.Models.location>(a => a.LOC_CATEGORY_SC == SysCodeConst.CategoryLoc_Flat && a.LOC == loc).FirstOrDefault();
                            if (cateObj == null)
                            {
                                throw new BusinessException(C.R("平库库位输入有误"));
                            }
                        }
                        break;
                    }
                case "PingKuTOLiKu":
                    {
                        var to_lpn_p = string.Empty;
                        var message = C.R("目标");
                        // to_lpn is checked the same way as from_lpn in the previous case, and loc
                        // as a flat-category location.
                        if (string.IsNullOrEmpty(to_lpn) && string.IsNullOrEmpty(loc))
                        {
                            throw new BusinessException(C.R(message + "托盘码和来源库位为空"));
                        }

                        if (!string.IsNullOrEmpty(to_lpn))
                        {
                            to_lpn_p = to_lpn;
                            var lpnObj = _repo.GetByID<Model.Models.lpn>(to_lpn_p);
                            if (lpnObj == null)
                            {
                                throw new BusinessException(C.R(message + "托盘码不存在"));
                            }
                            var invObj = _repo.GetByQuery<vinventory>(p => p.LPN_ID == to_lpn_p).FirstOrDefault();

                            if (invObj == null)
                            {
                                throw new BusinessException(C.R(message + "托盘码库存不存在"));
                            }
                            var cateObj = _repo.GetByQuery<Model.Models.location>(a => a.LOC_CATEGORY_SC == SysCodeConst.CategoryLoc_Double && a.LOC == invObj.LOC).FirstOrDefault();
                            if (cateObj == null)
                            {
                                throw new BusinessException(C.R("入库的" + message + "托盘码有误"));
                            }
                        }
                        if (!string.IsNullOrEmpty(loc))
                        {
                            //入库平库只允许 CategoryLoc_Flat
                            var cateObj = _repo.GetByQuery<Model.Models.location>(a => a.LOC_CATEGORY_SC == SysCodeConst.CategoryLoc_Flat && a.LOC == loc).FirstOrDefault();
                            if (cateObj == null)
                            {
                                throw new BusinessException(C.R("平库库位输入有误"));
                            }
                        }
                        break;
                    }
                case "PingKuTOLiKuNew":
                    {
                        var to_lpn_p = string.Empty;
                        var message = C.R("目标");
                        if( string.IsNullOrEmpty(to_lpn) && string.IsNullOrEmpty(loc))
                        {
                            throw new BusinessException(C.R(message + "托盘码和来源库位为空"));
                        }
                        // Unlike PingKuTOLiKu, the target pallet only has to exist here. It may
                        // hold no stock, and its location is not checked.
                        if (!string.IsNullOrEmpty(to_lpn))
                        {
                            to_lpn_p = to_lpn;
                            var lpnObj = _repo.GetByID<Model.Models.lpn>(to_lpn_p);
                            if (lpnObj == null)
                            {
                                throw new BusinessException(C.R(message + "托盘码不存在"));
                            }
                        }
                        if (!string.IsNullOrEmpty(loc))
                        {
                            //入库平库只允许 CategoryLoc_Flat
                            var cateObj = _repo.GetByQuery<Model.Models.location>(a => a.LOC_CATEGORY_SC == SysCodeConst.CategoryLoc_Flat && a.LOC == loc).FirstOrDefault();
                            if (cateObj == null)
                            {
                                throw new BusinessException(C.R("平库库位输入有误"));
                            }
                        }
                        break;
                    }
            }

            return retMessage;
        }
        /// <summary>
        /// 获取移动库存
        /// </summary>
        /// <returns></returns>
        public List<object> CYMoveGetInv(string loc, string from_lpn, string sku_ids, string type)
        {
            var retMoveInv = new List<object>();
            var retInv = new List<vinventory>();
            // Each branch first validates through CYMoveCheck, which throws on bad input, so the
            // queries run only for accepted input. A type that matches no case leaves retInv
            // empty, and an empty list is returned.
            switch (type)
            {
                case "LiKuTOLiKu":
                    {
                        // Passing only from_lpn means an empty from_lpn fails the check for
                        // neither pallet being given.
                        CYMoveCheck(null, from_lpn, null, "LiKuTOLiKu");
                        retInv = _repo.GetByQuery<vinventory>(p => p.LPN_ID == from_lpn);
                    }
                    break;
                case "LiKuTOPingKu":
                    {
                        CYMoveCheck(null, from_lpn, null, "LiKuTOPingKu");
                        retInv = _repo.GetByQuery<vinventory>(p => p.LPN_ID == from_lpn);
                    }
                    break;
                case "PingKuTOLiKu":
                    {
                        // Only loc is validated, and sku_ids is not checked against anything.
                        CYMoveCheck(loc, null, null, "PingKuTOLiKu");
                        if (!string.IsNullOrEmpty(sku_ids))
                        {
                            // sku_ids is a comma list with empty entries dropped, so "A,,B,"
                            // filters on A and B. A null or empty sku_ids returns every row at
                            // loc.
                            var skuIds = sku_ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            retInv =  _repo.GetByQuery<vinventory>(p => p.LOC == loc && skuIds.Contains(p.SKU_ID));
                        }
                        else
                        {
                            retInv = _repo.GetByQuery<vinventory>(p => p.LOC == loc);
                        }
                    }
                    break;
                case "PingKuTOLiKuNew":
                {
                    CYMoveCheck(loc, null, null, "PingKuTOLiKuNew");
                    if (!string.IsNullOrEmpty(sku_ids))
                    {
                        var skuIds = sku_ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        retInv = _repo.GetByQuery<vinventory>(p => p.LOC == loc && skuIds.Contains(p.SKU_ID));
                    }
                    else
                    {
                        retInv = _repo.GetByQuery<vinventory>(p => p.LOC == loc);
                    }
                    break;

                }

            }
            // SKU master rows are loaded in one query for all distinct SKUs and then matched in
            // memory for each inventory row.
            var invSkuIds = retInv.Select(p => p.SKU_ID).Distinct().ToList();
            var skus = _repo.GetByQuery<Model.Models.sku>(p => invSkuIds.Contains(p.SKU_ID));
            foreach (var inv in retInv)
            {
                // Each row becomes an anonymous object with lower-case keys, and sku_spec is taken
                // from the first sku with the same SKU_ID.
                retMoveInv.Add(new
                {
                    owner_id = inv.OWNER_ID,
                    sku_id = inv.SKU_ID,
                    sku_name = inv.SKU_NAME,
                    available_qty = inv.AVAILABLE_QTY,
                    allocated_qty = inv.ALLOCATED_QTY,
                    picked_qty = inv.PICKED_QTY,
                    putaway_qty = inv.PUTAWAY_QTY,
                    hold_qty = inv.HOLD_QTY,
                    inv_qty = inv.INV_QTY,
                    loc = inv.LOC,
                    lpn_id = inv.LPN_ID,
                    sku_spec = skus.Where(a => a.SKU_ID == inv.SKU_ID).FirstOrDefault().SKU_SPEC
                });
            }
            return retMoveInv;
        }
        /// <summary>
        /// 库存移动
        /// </summary>
        /// <returns></returns>
        public bool CYMoveLpnOut(string loc, string from_lpn, string to_lpn, string sku_ids, string type,string outbound)
        {
            //出库口数据源
            #region CategoryPsc3
            var outList = GetPrivateSysCodeList("CategoryPsc3");
            // Outbound ports come from the private system code list CategoryPsc3. The list must be
            // non-empty for every type, including PingKuTOLiKuNew, which takes its port from the
            // outbound argument instead.
            if (outList == null || !outList.Any())
            {
                throw new BusinessException(C.R("出库口不存在,请检查基础资料设置[CategoryPsc3]!"));
            }
            // A double-to-double move sends two pallets to two ports, outList[0] and outList[1],
            // so a list with fewer than two entries is rejected.
            if (type == "LiKuTOLiKu" && outList.Count < 2)
            {
                throw new BusinessException(C.R("出库口数量不足2个"));
            }
            #endregion
            switch (type)
            {
                case "LiKuTOLiKu":
                    {
                        // Both pallets are validated before either message call runs, so a bad
                        // to_lpn stops the move before anything is committed. Each side gets its
                        // own call because CYMoveCheck checks only to_lpn when both are given.
                        CYMoveCheck(null, from_lpn, null, "LiKuTOLiKu");
                        CYMoveCheck(null, null, to_lpn, "LiKuTOLiKu");
                        // Each message call commits on its own, so the source pallet's port is
                        // already saved when the target pallet's call runs.
                        CYMoveLpnOutMessage(from_lpn, outList[0].CodeID, type);
                        CYMoveLpnOutMessage(to_lpn, outList[1].CodeID, type);
                    }
                    break;
                case "LiKuTOPingKu":
                    {
                        CYMoveCheck(null, from_lpn, null, "LiKuTOPingKu");
                        // Passing loc alone makes an empty loc fail, so together with the line
                        // above both from_lpn and loc are required.
                        CYMoveCheck(loc, null, null, "LiKuTOPingKu");
                        CYMoveLpnOutMessage(from_lpn, outList[0].CodeID, type);
                    }
                    break;
                case "PingKuTOLiKu":
                    {
                        CYMoveCheck(null, null, to_lpn, "PingKuTOLiKu");
                        CYMoveCheck(loc, null, null, "PingKuTOLiKu");
                        // Only the target pallet is sent out; the flat location is validated but
                        // does not appear in any message.
                        CYMoveLpnOutMessage(to_lpn, outList[0].CodeID, type);
                    }
                    break;
                case "PingKuTOLiKuNew":
                    {
                        // This type uses the port passed by the caller rather than one from
                        // CategoryPsc3.
                        if (string.IsNullOrEmpty(outbound))
                        {
                            throw new BusinessException(C.R("出库口为空"));
                        }
                        CYMoveCheck(null, null, to_lpn, "PingKuTOLiKuNew");
                        CYMoveCheck(loc, null, null, "PingKuTOLiKuNew");
                        CYMoveLpnOutMessage(to_lpn, outbound, type);
                    }
                    break;
            }
            // Returns true whenever nothing throws, also for a type that matches no case, in which
            // case nothing is sent.
            return true;
        }
        /// <summary>
        /// 发送出库消息
        /// </summary>
        /// <param name="lpn"></param>
        /// <param name="outbound"></param>
        /// <param name="movetype"></param>
        /// <returns></returns>
        public bool CYMoveLpnOutMessage(string lpn,string outbound,string movetype)
        {
            #region 头信息
            // The warehouse id and the login user's UserID fill the WH_ID and UserName fields of
            // the message.
            var whGid = CommonMethod.GetWhGid(_unity);
            DTO_LOGIN_USER_INFO loginUser = Utility.GetLoginUser();
            #endregion
            #region 业务验证
            var lpnModel = _repo.GetByID<Model.Models.lpn>(lpn);
            // The pallet must exist even when this public method is called directly, because its
            // LPN_UDF3 is written below.
            if (lpnModel == null)
            {
                throw new BusinessException(C.R("托盘码不存在"));
            }
            #endregion
            #region 报文发送
            var moveMsg = new CYMoveMsgDTO();
            // The location in the message comes from the first inventory row of the pallet, and is
            // left empty when the pallet holds no stock.
            var invModel = _repo.GetByQuery<vinventory>(p => p.LPN_ID == lpn).FirstOrDefault();
            moveMsg.LpnId = lpn;
            moveMsg.Loc = invModel?.LOC;
            moveMsg.Outbound = outbound;
            moveMsg.WH_ID = whGid;
            moveMsg.UserName = loginUser.UserID;
            moveMsg.MoveType = movetype;

            // The message is serialized before the pallet update, using the values set above.
            var jsonData = JsonConvert.JsonSerializer(moveMsg);
            // LPN_UDF3 records the port the pallet was sent to. It is committed before the send is
            // started, so the stored port is in place before the message goes out.
            lpnModel.LPN_UDF3 = outbound;
            _repo.Update(lpnModel);
            _unitofWork.Commit();
            // The send runs through TaskContextWithWh with the task's own unity, and carries the
            // JSON, the pallet id and a fixed label string.
            new TaskContextWithWh(_unity).RunAsync(taskUnity => SendPutawayTaskMessage(taskUnity, jsonData, moveMsg.LpnId, "obrito-库存移动托盘出库"));
            #endregion
            // True means the pallet update was committed and RunAsync was called. It does not show
            // the outcome of the send.
            return true;
        }
    }
}
