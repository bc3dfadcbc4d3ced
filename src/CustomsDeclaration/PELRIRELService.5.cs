/*
 * Moves stock between pallets and locations for four move types (LiKuTOLiKu, LiKuTOPingKu,
 * PingKuTOLiKu and PingKuTOLiKuNew), then tells the putaway side which pallets to bring back into
 * storage. CYMoveSave drops zero-quantity lines, runs CYMoveCheck on the source and target, and
 * loads the candidate inventory. CreateInvMove then builds a move order with GenerateMoveOrder and
 * GenerateMoveDetail, allocates it and commits it. When a move id comes back, CYMoveLpnInMessage
 * clears the pallet's LPN_UDF3, commits, and sends the putaway message on a background task.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.PELRIREL;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction.PELRIREL;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 天津定制业务
    /// </summary>
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {
        #region 库存移动逻辑

        /// <summary>
        /// 库存移动方案（托盘库移动）
        /// </summary>
        /// <param name="details">移动详情</param>
        /// <param name="loc">移动到货位</param>
        /// <param name="from_lpn">从来源托盘移动</param>
        /// <param name="to_lpn">移动到目标托盘</param>
        /// <param name="sku_ids">物料编码Id集合</param>
        /// <param name="type">移动方式</param>
        /// <param name="inbound">原inbound值</param>
        public string CYMoveSave(List<CYInvDetail> details, string loc, string from_lpn, string to_lpn, string sku_ids, string type, string inbound)
        {
            // Stays empty on every path that reaches the end; only PingKuTOLiKuNew returns text
            // early, when no putaway location is found.
            var result = string.Empty;
            var moveid = string.Empty;
            _ = _unity.Resolve<WHConfigQueryDTO>();
            //去除数量0的行数据
            details = details.Where(a => a.Qty > 0).ToList();
            // Taken after the filter, so it holds only SKUs with a positive quantity.
            var skuIds = details.Select(a => a.SKU_ID).ToList();
            if (!details.Any())
                throw new Exception("没有可移动的货品");

            string ToLoc;
            List<vinventory> lpnInv;
            // A type not listed here falls through with no move and returns the empty result.
            switch (type)
            {
                case "LiKuTOLiKu": //库移动
                    CYMoveCheck(null, from_lpn, null, "LiKuTOLiKu");//来源库托盘
                    CYMoveCheck(null, null, to_lpn, "LiKuTOLiKu");//目标库托盘
                    // The target location comes from the first inventory row on to_lpn, so the
                    // target pallet is expected to already hold stock.
                    var to_inv = _repo.GetByQuery<vinventory>(p => p.LPN_ID == to_lpn).FirstOrDefault();
                    ToLoc = _repo.GetByQuery<location>(a => a.LOC == to_inv.LOC).FirstOrDefault().LOC;
                    lpnInv = _repo.GetByQuery<vinventory>(p => p.LPN_ID == from_lpn);//移动前的库存
                    // Each field is matched on its own against all detail lines, not as a combined
                    // key; GenerateMoveDetail later pairs LOC, LPN_ID and SKU_ID exactly.
                    var invList = lpnInv.Where(a => details.ToList().Select(d => d.SKU_ID).Contains(a.SKU_ID) && details.ToList().Select(d => d.LOC).Contains(a.LOC) && details.ToList().Select(d => d.LPN_ID).Contains(a.LPN_ID)).ToList();
                    var invArray = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(invList);
                    moveid = CreateInvMove(invArray, details, ToLoc, to_lpn);
                    if (!string.IsNullOrEmpty(moveid))
                    {
                        // Per-SKU totals of the whole source pallet, read before the move was
                        // committed.
                        var beforeSumInvQty = lpnInv.GroupBy(p => p.SKU_ID).ToDictionary(s => s.Key, v => v.Sum(s => s.INV_QTY));
                        //获取移动后的库存差异
                        var afterSumInvQty = _repo.GetByQuery<inv_move_pick_detail>(p => p.MOVE_ID == moveid).GroupBy(p => p.SKU_ID).ToDictionary(s => s.Key, v => v.Sum(s => s.MOVE_QTY.Value));
                        // When CalcLpnEmpty returns false for these totals, the source pallet gets
                        // a return message; the target pallet always gets one.
                        if (!CalcLpnEmpty(beforeSumInvQty, afterSumInvQty))
                            CYMoveLpnInMessage(from_lpn, moveid, "LiKuTOLiKu");//来源托盘回库
                        CYMoveLpnInMessage(to_lpn, moveid, "LiKuTOLiKu");//目标库托盘更新inbound
                    }
                    break;
                case "LiKuTOPingKu": //移动到平库
                    CYMoveCheck(null, from_lpn, null, "LiKuTOPingKu");//来源库托盘
                    CYMoveCheck(loc, null, null, "LiKuTOPingKu");//目标货位所有校验
                    // The target is the given location, while to_lpn is still passed as the target
                    // pallet of each line.
                    ToLoc = loc;
                    lpnInv = _repo.GetByQuery<vinventory>(p => p.LPN_ID == from_lpn);//移动前的库存
                    var invLpnList = lpnInv.Where(a => details.ToList().Select(d => d.SKU_ID).Contains(a.SKU_ID) && details.ToList().Select(d => d.LOC).Contains(a.LOC) && details.ToList().Select(d => d.LPN_ID).Contains(a.LPN_ID)).ToList();
                    var invLpnArray = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(invLpnList);
                    moveid = CreateInvMove(invLpnArray, details, ToLoc, to_lpn);
                    if (!string.IsNullOrEmpty(moveid))
                    {
                        var beforeSumInvQty = lpnInv.GroupBy(p => p.SKU_ID).ToDictionary(s => s.Key, v => v.Sum(s => s.INV_QTY));
                        //获取移动后的库存差异
                        var afterSumInvQty = _repo.GetByQuery<inv_move_pick_detail>(p => p.MOVE_ID == moveid).GroupBy(p => p.SKU_ID).ToDictionary(s => s.Key, v => v.Sum(s => s.MOVE_QTY.Value));
                        // Leaves the switch without a message when CalcLpnEmpty returns true; this
                        // case never messages the target.
                        if (CalcLpnEmpty(beforeSumInvQty, afterSumInvQty)) break;
                        CYMoveLpnInMessage(from_lpn, moveid, "LiKuTOPingKu");//来源托盘回库
                    }
                    break;
                case "PingKuTOLiKu": //移动到库内
                    CYMoveCheck(null, null, to_lpn, "PingKuTOLiKu");//目标库托盘
                    // Here loc is the source location; the target location is read from to_lpn's
                    // current stock just below.
                    CYMoveCheck(loc, null, null, "PingKuTOLiKu");//来源平库所有校验
                    if (!skuIds.Any()) throw new Exception("物料编码不能为空");
                    var inv = _repo.GetByQuery<vinventory>(p => p.LPN_ID == to_lpn).FirstOrDefault();
                    string lpnLoc = _repo.GetByQuery<location>(a => a.LOC == inv.LOC).FirstOrDefault().LOC;
                    // Source stock is narrowed by location and the requested SKUs before the
                    // three-field filter on the next line.
                    lpnInv = _repo.GetByQuery<vinventory>(p => p.LOC == loc && skuIds.Contains(p.SKU_ID));//平库库存范围
                    lpnInv = lpnInv.Where(a => details.ToList().Select(d => d.SKU_ID).Contains(a.SKU_ID) && details.ToList().Select(d => d.LOC).Contains(a.LOC) && details.ToList().Select(d => d.LPN_ID).Contains(a.LPN_ID)).ToList();
                    var invPingList = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(lpnInv);
                    moveid = CreateInvMove(invPingList, details, lpnLoc, to_lpn);
                    if (!string.IsNullOrEmpty(moveid))
                        CYMoveLpnInMessage(to_lpn, moveid, "PingKuTOLiKu");//目标托盘更新
                    break;
                case "PingKuTOLiKuNew":
                    CYMoveCheck(null, null, to_lpn, "PingKuTOLiKuNew");//目标库托盘
                    CYMoveCheck(loc, null, null, "PingKuTOLiKuNew");//来源平库所有校验
                    if (!skuIds.Any()) throw new Exception("物料编码不能为空");
                    PELRIRELEmptyPalletsInStorageFunction emptyPalletsInStorageFunction = new PELRIRELEmptyPalletsInStorageFunction(_unity);
                    // Only the first candidate location is used; the same location is handed to
                    // the message because that branch skips the inventory lookup.
                    List<string> emptyPalletPutawayLocs = emptyPalletsInStorageFunction.BuildLoc(null);
                    if (!emptyPalletPutawayLocs.Any()) return C.R("没有可用货位");
                    string PAToLoc = emptyPalletPutawayLocs.First();
                    lpnInv = _repo.GetByQuery<vinventory>(p => p.LOC == loc && skuIds.Contains(p.SKU_ID));//平库库存范围
                    lpnInv = lpnInv.Where(a => details.ToList().Select(d => d.SKU_ID).Contains(a.SKU_ID) && details.ToList().Select(d => d.LOC).Contains(a.LOC) && details.ToList().Select(d => d.LPN_ID).Contains(a.LPN_ID)).ToList();
                    var invPingPAList = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(lpnInv);
                    moveid = CreateInvMove(invPingPAList, details, PAToLoc, to_lpn);
                    if (!string.IsNullOrEmpty(moveid))
                        CYMoveLpnInMessage(to_lpn, moveid, "PingKuTOLiKuNew", inbound, PAToLoc);//目标托盘更新
                    break;
            }
            return result;
        }
        /// <summary>
        /// 库存移动逻辑
        /// </summary>
        /// <returns>上架消息信息</returns>
        /// <remarks>lpn更新inbound</remarks>
        public bool CYMoveLpnInMessage(string lpn, string moveid, string movetype, string inbound = null, string loc = null)
        {
            // Either returns true or throws.
            string whId = CommonMethod.GetWhGid(_unity);
            var loginUser = Utility.GetLoginUser();
            var inlpn = _repo.GetByID<lpn>(lpn);
            if (inlpn == null) throw new BusinessException(C.R("托盘码不存在"));
            // When the caller passes no inbound, the value stored on the pallet in LPN_UDF3 is
            // used.
            inbound ??= inlpn.LPN_UDF3;
            var moveMsg = new CYMoveMsgDTO();
            // Only the New type uses the caller's location; every other type reads where the
            // pallet's stock now sits.
            if (movetype == "PingKuTOLiKuNew")
            {
                moveMsg.LpnId = lpn;
                moveMsg.Loc = loc;
            }
            else
            {
                var inv = _repo.GetByQuery<vinventory>(p => p.LPN_ID == lpn).FirstOrDefault();
                if (inv == null) throw new BusinessException(C.R("托盘码库存不存在"));
                moveMsg.LpnId = inv.LPN_ID;
                moveMsg.Loc = inv.LOC;
            }
            moveMsg.Inbound = inbound;
            moveMsg.MoveId = moveid;
            moveMsg.MoveType = movetype;
            moveMsg.WH_ID = whId;
            moveMsg.UserName = loginUser.UserID;
            // Serialized before LPN_UDF3 is cleared, so the message still carries the previous
            // inbound value.
            string jsonData = moveMsg.JsonSerializer();
            inlpn.LPN_UDF3 = string.Empty;
            _repo.Update(inlpn);
            // The cleared field is committed first; the putaway message is sent afterwards on a
            // separate task with its own unity context.
            _unitofWork.Commit();
            new TaskContextWithWh(_unity).RunAsync(taskUnity =>
            {
                SendPutawayTaskMessage(taskUnity, jsonData, moveMsg.LpnId, "华岳-库存移动托盘入库");
            });
            return true;
        }
        #endregion
        #region 创建库存移动单方法

        /// <summary>
        /// 构建移动单
        /// </summary>
        private InvMoveEditDTO GenerateMoveOrder(string ownerId)
        {
            // A new RF-mode order in New status, whose owner and SKU owner are the same id,
            // stamped with the current user and time.
            var result = new InvMoveEditDTO
            {
                MOVE_MODE_SC = "RFMove",
                MOVE_STATUS_SC = InvMoveStatus.New,
                OWNER_ID = ownerId,
                SKU_OWNER_ID = ownerId,
                MOVE_DATE = DateTime.Now,
                WH_ID = _wh.WH_GID,
                CREATED_BY = LoginUser.UserName,
                CREATED_DATE = DateTime.Now,
                UPDATED_BY = LoginUser.UserName,
                UPDATED_DATE = DateTime.Now
            };
            return result;
        }
        /// <summary>
        /// 构建移动单详情
        /// </summary>
        private List<InvMoveDetailEditDTO> GenerateMoveDetail(List<InvQueryDTO> invList, List<CYInvDetail> movedetails, string toloc, string tolpnid)
        {
            var sku_detail = new List<InvMoveDetailEditDTO>();
            foreach (var invDTO in invList)
            {
                var skudetail = new InvMoveDetailEditDTO();
                _ = WmsAutoMapper.Mapper.Map(invDTO, skudetail);
                // Only the first detail with the same LOC, LPN_ID and SKU_ID is used for each
                // inventory row.
                var movedetail = movedetails.Where(a => a.LOC == invDTO.LOC && a.LPN_ID == invDTO.LPN_ID && a.SKU_ID == invDTO.SKU_ID).FirstOrDefault();
                // Rows with no matching detail, or asking for more than USABLE_QTY, are skipped
                // without an error: usable 5 with 7 requested is dropped, while 5 requested is
                // kept with MOVE_QTY 5.
                if (movedetail != null && movedetail.Qty <= invDTO.USABLE_QTY)
                {
                    skudetail.MOVE_QTY = movedetail.Qty;
                    // An empty toloc keeps the stock in its current location and only changes the
                    // pallet.
                    skudetail.TO_LOC = string.IsNullOrEmpty(toloc) ? invDTO.LOC : toloc;
                    skudetail.TO_LPN_ID = tolpnid;
                    skudetail.CREATED_BY = LoginUser.UserName;
                    skudetail.CREATED_DATE = DateTime.Now;
                    skudetail.UPDATED_BY = LoginUser.UserName;
                    skudetail.UPDATED_DATE = DateTime.Now;
                    sku_detail.Add(skudetail);
                }
            }
            return sku_detail;
        }

        /// <summary>Creates a move order (GenerateMoveOrder) with the requested lines of invList to toloc/tolpnid (GenerateMoveDetail), allocates and commits it, as GarbetroService.CreateInvMove does; returns the move id, or empty when no line can be moved.</summary>
        private string CreateInvMove(List<InvQueryDTO> invList, List<CYInvDetail> movedetails, string toloc, string tolpnid)
        {
            var moveDetails = GenerateMoveDetail(invList, movedetails, toloc, tolpnid);
            // The caller treats an empty id as "nothing moved" and sends no putaway message.
            if (!moveDetails.Any())
            {
                return string.Empty;
            }
            var invMoveService = _unity.Resolve<SCM.WMS7.Service.Inv.InvMoveService>();
            // The order owner is taken from the first inventory row only.
            invMoveService.SetData(GenerateMoveOrder(invList.First().OWNER_ID), true);
            var createRs = invMoveService.AddDetails(moveDetails);
            // The first failing line's error is thrown; nothing is committed, because the commit
            // only runs after both AddDetails and AllocateMain succeed.
            if (createRs.Any(a => a.IS_OK == "N"))
            {
                throw new BusinessException(createRs.First(f => f.IS_OK == "N").ERROR_MSG);
            }
            createRs = invMoveService.AllocateMain();
            if (createRs.Any(a => a.IS_OK == "N"))
            {
                throw new BusinessException(createRs.First(f => f.IS_OK == "N").ERROR_MSG);
            }
            _unitofWork.Commit();
            return invMoveService.Order.MOVE_ID;
        }
        #endregion
    }
}
