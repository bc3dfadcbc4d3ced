/*
 * Moves stock of SKUs that are not on the given shipping orders off the given locations into empty
 * D-area storage locations by building inventory move orders. It also finds an empty location near
 * a SKU's existing stock, builds move-detail DTOs with LPN and pack quantities, allocates and
 * confirms move lines, and logs allocation events. In DZoneStockupDifferentSkuToInvMove, the
 * shipping orders are locked first. Inventory is then grouped by SKU and location, and each group
 * gets a target from GetZoneSkuNearEmptyLoc and its own locked move creation. A failing group
 * becomes an "N" SyncResult instead of stopping the rest. InvMoveAlloctionConfirm allocates lines
 * still awaiting allocation before confirming them, and confirms already allocated or picked lines
 * directly.
 */
using System;  
using System.Collections.Generic;  
using System.Linq;  
using MySqlConnector;  
using Quantum.Framework;  
using Quantum.FrameWorkCore.BaseClass.Service;  
using Quantum.FrameWorkCore.CommonModels;  
using Quantum.FrameWorkCore.EFEx;  
using Quantum.FrameWorkCore.EFEx.DynamicSearch;  
using Quantum.FrameWorkCore.ExceptionEx;  
using Quantum.FrameWorkCore.Log;  
using SCM.WMS7.DTO.Api;  
using SCM.WMS7.DTO.Enum;  
using SCM.WMS7.DTO.Other;  
using SCM.WMS7.Model.Models;  
using SCM.WMS7.Service.Common;  
using SCM.WMS7.Service.Inv;  
using SCM.WMS7.Service.Tools;  
using FunctionStatusProxyService;  
  
namespace SCM.WMS7.Service.CustomsDeclaration  
{  
    public partial class SolnoRenService : BaseService  
    {  
        #region 属性  
        #endregion  
  
        #region 库存盘点差异单生成SolnoRen不同货品出库跟移动的绑定单  
  
        /// <summary>  
        /// 将出库单货位上的其他货品移动到D库区的空货位  
        /// </summary>  
        /// <param name="shippingOrderIds">出库单号集合</param>  
        /// <param name="invLocIds">货位集合</param>  
        /// <returns></returns>  
        public List<SyncResult> DZoneStockupDifferentSkuToInvMove(List<string> shippingOrderIds, List<string> invLocIds)  
        {  
            var result = new List<SyncResult>();  
            var invMoveService = unity.Resolve<InvMoveServiceNew>();  
            var query = repo.GetQueryableByQuery<shipping_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), false);  
            // Reduces the order details to distinct owner/SKU pairs, so a SKU on several orders
            // appears once.
            var orderQuery = query.Select(n => new { n.OWNER_ID, n.SKU_ID }).GroupBy(n => new { n.OWNER_ID, n.SKU_ID }).Select(n => new { n.Key.OWNER_ID, n.Key.SKU_ID }).ToList();  
            if (orderQuery.Count == 0)  
            {  
                return result;  
            }  
            // Only the first pair's owner scopes both the inventory lookup and the empty-location
            // search below.
            var ownerId = orderQuery.First().OWNER_ID;  
            var orderSkuIds = orderQuery.Select(n => n.SKU_ID).ToArray();  
            #region 锁定出库单  
            // One lock manager is re-initialised per shipping order id and locked with NoWait, so
            // every listed order is locked before any inventory is read; the using declaration
            // releases it when the method returns.
            using var locker = QuantumLockManagerProxy.GetQuantumLockManager<InvMoveOperationDesc>("OneClickInvMove", null, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null);  
            locker.SetWhId(CommonMethod.GetWhGid(unity));  
            foreach (var lockOrderId in shippingOrderIds)  
            {  
                locker.Init(lockOrderId);  
                locker.Lock();  
            }  
            #endregion 锁定出库单  
            // Only rows of that owner on the given locations with available quantity above zero
            // count; if none exist no move is built.
            var invQuery = repo.GetQueryableByQuery<vinventory>(n => n.OWNER_ID == ownerId && invLocIds.Contains(n.LOC) && n.AVAILABLE_QTY > 0, false).ToList();  
            if (invQuery.Count == 0)  
            {  
                return result;  
            }  
            //移动单Service  
            InvMoveOptions invMoveOption = new InvMoveOptions() { IsHoldToLoc = true };  
            invMoveService.SetOptions(invMoveOption);  
            // Skips SKUs that the orders ship and makes one move per SKU and location. For
            // example, location L1 holding order SKU A plus B and C yields groups (B,L1) and
            // (C,L1), and so two move orders.
            foreach (var locGroup in invQuery.Where(n => !orderSkuIds.Contains(n.SKU_ID)).GroupBy(n => new { n.SKU_ID, n.LOC }).ToArray())  
            {  
                var inv = locGroup.First();  
                var invs = locGroup.ToList();  
                try  
                {  
                    var invMove = new InvMoveDTO()  
                    {  
                        ownerid = inv.OWNER_ID,  
                        moveTypeSc = "Normal",  
                        moveReasonSc = "ChangeMove",  
                    };  
                    // Looks for an empty location in area "D" near where the owner already stores
                    // this SKU, so moved stock lands beside its own kind.
                    var emptyLoc = GetZoneSkuNearEmptyLoc(ownerId, inv.SKU_ID, "D");  
                    if (string.IsNullOrEmpty(emptyLoc))  
                    {  
                        // Thrown inside the try, so it is caught below and reported as an "N"
                        // result for this group while the loop goes on.
                        throw new BusinessException("目标货位无空货位");  
                    }  
                    //生成移动单、移动单明细  
                    var moves = invMoveService.GenerateByInvs(invMove, invs, new InvKey() { LOC = emptyLoc }, null);  
                    // The target location is locked with NoWait before the move is created and
                    // allocated, so two groups cannot take the same empty location at once; the
                    // lock ends with the using block.
                    using (var lockLoc = QuantumLockManagerProxy.GetQuantumLockManager<LocOperationDesc>("LocStatusChange", emptyLoc, null, QuantumLockManagerProxy.LockCondition.NoWait))  
                    {  
                        lockLoc.SetWhId(CommonMethod.GetWhGid(unity));  
                        lockLoc.Lock();  
                        //设置移动单库存  
                        invMoveService.SetInvMoveInvs(invs);  
                        //生成移动单单号  
                        var invMoveCode = invMoveService.CreateAndOneClickAllocate(moves.Item1, moves.Item2);  
                        // Success results carry the new move order code in DATA_ID.
                        result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = invMoveCode });  
                    }  
                }  
                catch (Exception ex)  
                {  
                    LogEx.LogError(ex);  
                    // The message names location, owner and SKU so the caller can tell which group
                    // failed.
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = $"货位{inv.LOC},货主{inv.OWNER_ID},货品{inv.SKU_ID}移动失败:{ex.Message}" });  
                }  
            }  
            return result;  
        }  
  
        /// <summary>  
        /// 获取当前库区下第一个空货位  
        /// </summary>  
        /// <param name="areaId"></param>  
        private string GetAreaEmptyLoc(string areaId)  
        {  
            // With no owner or SKU the anchor query is skipped, so this returns the lowest-sorted
            // empty active storage location of the area.
            return GetZoneSkuNearEmptyLoc(null, null, areaId);  
        }  
  
        /// <summary>  
        /// 获取与货品相近的空货位，有此货品在此之后生成的空货位，若后面无货位则从前面的生成  
        /// </summary>  
        /// <param name="ownerId">货主</param>  
        /// <param name="skuId">货品</param>  
        /// <returns>获取空货位</returns>  
        private string GetZoneSkuNearEmptyLoc(string ownerId, string skuId, string areaId)  
        {  
            string invLoc = null;  
            if (!string.IsNullOrEmpty(skuId))  
            {  
                // Anchor query: the lowest-sorted active storage location in the area where this
                // owner holds the SKU with positive quantity; it stays null when none is found.
                var sql = $@"SELECT inv.LOC FROM INV_LOT_LOC_LPN_CASE inv INNER JOIN LOCATION loc ON inv.LOC = loc.LOC INNER JOIN V_AREA_DETAIL_DISTINCT area ON loc.ZONE_ID = area.ZONE_ID WHERE inv.OWNER_ID = @ownerId AND inv.SKU_ID = @skuId AND inv.INV_QTY > 0 AND loc.IS_ACTIVE = 'Y' AND loc.STATUS = '{LocationStatus.Active}' AND loc.LOC_USAGE_SC = 'StorageLoc' AND area.AREA_ID = @areaId ORDER BY loc.LOC LIMIT 1";  
                invLoc = repo.SqlQuery(sql, new MySqlParameter("@ownerId", ownerId ?? string.Empty), new MySqlParameter("@skuId", skuId), new MySqlParameter("@areaId", areaId ?? string.Empty)).FirstOrDefault();  
            }  
            // A location counts as empty when no inventory row on it has a quantity above zero.
            var baseSql = $@"SELECT loc.LOC FROM LOCATION loc INNER JOIN V_AREA_DETAIL_DISTINCT area ON loc.ZONE_ID = area.ZONE_ID WHERE loc.IS_ACTIVE = 'Y' AND loc.STATUS = '{LocationStatus.Active}' AND loc.LOC_USAGE_SC = 'StorageLoc' AND area.AREA_ID = @areaId AND NOT EXISTS (SELECT 1 FROM inv_lot_loc_lpn_case inv WHERE inv.LOC = loc.LOC AND inv.INV_QTY > 0) ";  
            // Kept without the anchor filter and ordering so the fallback below can append its own
            // condition.
            var sqlStr = baseSql;  
            if (invLoc != null)  
            {  
                // With an anchor, only empty locations sorting after it are searched first.
                baseSql += " AND loc.LOC > @invLoc";  
            }  
            baseSql += " ORDER BY loc.LOC  LIMIT 1";  
            // @invLoc is always supplied; when there is no anchor the SQL does not reference it.
            var emptyLoc = repo.SqlQuery(baseSql, new MySqlParameter("@areaId", areaId ?? string.Empty), new MySqlParameter("@invLoc", invLoc ?? string.Empty)).FirstOrDefault();  
            if (invLoc == null)  
            {  
                return emptyLoc;  
            }  
            if (string.IsNullOrEmpty(emptyLoc))  
            {  
                // Fallback when nothing sorts after the anchor: the nearest empty location before
                // it, descending. For example, anchor D-03 with only D-01 and D-02 empty gives
                // D-02.
                baseSql = sqlStr + " AND loc.LOC < @invLoc  ORDER BY loc.LOC DESC LIMIT 1";  
                return repo.SqlQuery(baseSql, new MySqlParameter("@areaId", areaId ?? string.Empty), new MySqlParameter("@invLoc", invLoc)).FirstOrDefault();  
            }  
            return emptyLoc;  
        }  
        #endregion  
  
        #region 根据移动单号查询明细  
  
        /// <summary>  
        /// 根据移动单号查询明细  
        /// </summary>  
        /// <param name="search"></param>  
        /// <returns></returns>  
        public List<InvMoveDetailDTO> GetInvMoveDetailById(SearchParameters search)  
        {  
              
            var result = new List<InvMoveDetailDTO>();  
            // Reads one page of move details according to the search parameters.
            var listview = repo.GetByPage<inv_move_detail>(search, "");  
            // Returns null, not an empty list, when the page has no rows.
            if (listview.Any() == false || listview.ToList().Count <= 0) { return null; }  
            var invLpnList = listview.Select(i => i.LPN_ID).ToList();  
            var invToLpnList = listview.Select(i => i.TO_LPN_ID).ToList();  
            var invPackId = listview.Select(s => s.PACK_ID).ToList();  
            // Inventory for source LPNs, target LPNs and pack details is fetched in three batch
            // queries, then matched per row in memory.
            var invmodel = repo.GetByQuery<vinventory>(s => invLpnList.Contains(s.LPN_ID), true);  
            var toinvmodel = repo.GetByQuery<vinventory>(s => invToLpnList.Contains(s.LPN_ID), true);  
            var packdetail = repo.GetByQuery<pack_detail>(p => invPackId.Contains(p.PACK_ID), true);  
            foreach (var moveModel in listview)  
            {  
                InvMoveDetailDTO detailDTO = new InvMoveDetailDTO()  
                {  
                    moveId = moveModel.MOVE_ID,  
                    skuid = moveModel.SKU_ID,  
                    skuname = moveModel.SKU_NAME,  
                    packqty = packdetail.Where(s => s.PACK_ID == moveModel.PACK_ID && s.PACK_LEVEL == "4").FirstOrDefault()?.PACK_QTY,  
                    tolpnid = moveModel.TO_LPN_ID,  
                    tolpnqty = toinvmodel.Where(s => s.LPN_ID == moveModel.TO_LPN_ID).Select(s => s.AVAILABLE_QTY).Sum(),  
                    lpnid = moveModel.LPN_ID,  
                    lpnqty = invmodel.Where(s => s.LPN_ID == moveModel.LPN_ID).Select(s => s.AVAILABLE_QTY).Sum(),  
                    qty = (decimal)moveModel.MOVE_QTY,  
                    lineid = moveModel.LINE_ID,  
  
                };  
                result.Add(detailDTO);  
            }  
            return result;  
  
        }  
        #endregion  
  
        /// <summary>  
        /// 待移动单分配后，自动确认，返回结论  
        /// </summary>  
        /// <param name="moveId">移动单号</param>  
        /// <param name="lineId">明细号组</param>  
        /// <returns></returns>  
        public List<SyncResult> InvMoveAlloctionConfirm(string moveId, string lineId)  
        {  
            var moveService = unity.Resolve<InvInfoService>();  
            // Line ids arrive comma-separated with empty entries dropped, so "1,,3" becomes
            // ["1","3"].
            List<string> lineIds = lineId.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();  
            var result = new List<SyncResult>();  
            var guidIds = new List<string>();  
            // LINE_ID is compared as a string because the requested ids are strings.
            var models = repo.GetByQuery<inv_move_detail>(s => s.MOVE_ID == moveId && lineIds.Contains(s.LINE_ID.ToString()), true);  
            // When nothing matches, a single "N" result covering the whole request is returned.
            if (models.Count <= 0 || models.Any() == false) { result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = "移动单号" + moveId + "明细" + lineId + "未匹配到数据" }); return result; }  
            foreach (var item in models)  
            {  
                // Lines still awaiting allocation are allocated first and then confirmed in the
                // same call.
                if (item.MOVE_STATUS_SC == (decimal)InvMoveStatus.AwtAllocate)  
                {  
                    var alltemp = moveService.DetailAllocate(item.MOVE_ID, item.LINE_ID.ToString());  
                    // Only the first allocation result is checked; if it is "N", this line is not
                    // confirmed.
                    if (alltemp?.FirstOrDefault()?.IS_OK == "N")  
                    {  
                        result.AddRange(alltemp);  
                    }  
                    else  
                    {  
                        //查询明细的移动Gui  
                        guidIds = repo.GetByQuery<inv_move_pick_detail>(s => s.MOVE_ID == moveId && lineIds.Contains(s.LINE_ID.ToString()), true).Where(m => m.MOVE_ID == item.MOVE_ID && m.LINE_ID == item.LINE_ID).Select(s => s.GUID).ToList();  
                        var confirmTemp = moveService.DetailConfirm(item.MOVE_ID, "", string.Join(",", guidIds));  
                        // Both the allocation and the confirmation results are returned for the
                        // line.
                        result.AddRange(alltemp);  
                        result.AddRange(confirmTemp);  
                    }  
                }  
                else  
                {  
                     
                    // Pick details for all requested lines are read on each pass and narrowed to
                    // the current line below.
                    var pickDetails =  repo.GetByQuery<inv_move_pick_detail>(s => s.MOVE_ID == moveId && lineIds.Contains(s.LINE_ID.ToString()), true);  
                    // Only allocated, picked or pick-detail lines can be confirmed directly.
                    if (item.MOVE_STATUS_SC == (decimal)InvMoveStatus.Allocated || item.MOVE_STATUS_SC == (decimal)InvMoveStatus.Picked || item.MOVE_STATUS_SC == (decimal)InvMoveStatus.Pickdetail)  
                    {  
                        guidIds = pickDetails.Where(m => m.MOVE_ID == item.MOVE_ID && m.LINE_ID == item.LINE_ID).Select(s => s.GUID).ToList();  
                        var temp = moveService.DetailConfirm(item.MOVE_ID, "", string.Join(",", guidIds));  
                        result.AddRange(temp);  
                    }  
                    else  
                    {  
                        // Any other status is reported as already confirmed, quoting the whole
                        // requested line id string.
                        result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = "移动单号" + moveId + "明细" + lineId + "已确认" });  
                    }  
                }  
            }  
            return result;  
        }  
  
  
        ///<summary>  
        ///发送移动单分配消息  
        ///</summary>  
        ///<param name="moveIds">移动单单号列表</param>  
        private void SendInvMoveAllocatedMessage(List<string> moveIds)  
        {  
            DTO_LOGIN_USER_INFO userInfo = Utility.GetLoginUser();  
            var sessionId = Utility.GetUserSessionID();  
            var whGid = CommonMethod.GetWhGid(unity);  
            // Saves one event log entry per move id; each payload is JSON of the move id and
            // warehouse id, and the move id is the entry's second value.
            MessageTool.SaveEventLogs(  
                "WMS",  
                "移动单分配",  
                moveIds.Select(moveId => new Tuple<string, string>(Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new { moveId, whGid }, false),  
                    moveId)).ToList(),  
                userInfo,  
                sessionId,  
                null,  
                null,  
                whGid);  
        }  
    }  
}  
