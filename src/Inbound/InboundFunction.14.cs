/*
 * Works out, for each candidate put-away location, how full and how mixed it is, and keeps the
 * product-to-location history and put-away stock links up to date. GetLocList passes the caller's
 * user, session and warehouse settings to GetPutawayLocValid. That method sets them again and
 * resolves its own repositories, so each location is read through its own work context. Stock rows
 * for a location come from a SQL view, plus one made-up row for each put-away task already planned
 * for it in this run. The totals, counts and lists all come from that combined row set. The two
 * UpdataSkuLoc overloads and the transaction-id updaters write single records, and the overloads
 * that take a user save at once.
 */
using Quantum.Framework.Core.StandardLib.CommonAPI;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Basic;
using SCM.WMS7.DTO.BasicQuery;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Mail;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : Quantum.FrameWorkCore.BaseClass.Service.BaseService
    {
        #region PutAwaySkuRule

        #region v3
        /// <summary>
        /// The put-away state of each location (stock, counts, lists), with the tasks already
        /// made in this run counted as claimed capacity.
        /// </summary>
        public List<PutawayLocValid> GetLocList(IWmsWorkContext unity, List<string> locList, putaway_detail detail, putaway_rule_detail item, sku skumodel, List<putaway_task_detail> generatetaskList)
        {
            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            var whConfig = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
            // User, session and warehouse settings are read once here and handed to every
            // per-location call. The result has one entry per input location, in the same order,
            // so a location listed twice yields two entries and an empty list yields an empty
            // result.
            return locList.Select(loc => GetPutawayLocValid(loc, detail, item, skumodel, generatetaskList, loginUser, userssid, whConfig)).ToList();
        }

        /// <summary>
        /// 获取推荐库位可放置LOC数据
        /// </summary>
        private PutawayLocValid GetPutawayLocValid(string loc, putaway_detail putawaydetail, putaway_rule_detail item, sku skumodel, List<putaway_task_detail> generatetaskList, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO whConfig)
        {
            // Sets the logical login user before anything is resolved, so the repositories built
            // from the warehouse container below run as the caller.
            SCM.WMS7.Service.Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var wmsUnity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(whConfig);
            var repSku = wmsUnity.Resolve<CrudRepository<SCM.WMS7.Model.Models.sku>>();
            var repLocation = wmsUnity.Resolve<CrudRepository<SCM.WMS7.Model.Models.location>>();
            var skuRepo = wmsUnity.Resolve<CrudRepositoryBase>();


            // The location record supplies the LOC code, the mapped edit DTO and the LPN type set
            // on the result.
            var locModel = repLocation.GetByID(loc);

            var _baseDataRep = skuRepo;

            // The sku_rule of the product being put away may be null. It is used only for the
            // SKU_GROUP1 comparison in the loop further down.
            var skuRule = _baseDataRep.Get<SCM.WMS7.Model.Models.sku_rule>(p => p.OWNER_ID == skumodel.OWNER_ID && p.SKU_ID == skumodel.SKU_ID);
            //查询仓位库存
            var _lotQueryRule = new List<VInvLotLocLpnCaseQueryDTO>();
            //强制过滤在途库存
            if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10189"))
            {
                //先查询托盘中有那些LPN
                var _queryLpn = _baseDataRep.GetQueryableByQuery<lpn>(x => x.PALLET_POSITION == loc, false).ToList();
                // With the setting on, the LPN ids cover both the LPNs whose pallet position is
                // this location and the LPNs of existing put-away tasks aimed at it that are not
                // Processing. Duplicates are harmless inside the SQL IN list.
                var _lpnIds = _queryLpn.Select(x => x.LPN_ID).ToList();
                //查询在途的LPN数据
                var _taskInouteLpn = _baseDataRep.GetQueryableByQuery<putaway_task_detail>(x => x.SUGGEST_LOC == loc && x.PT_STATUS_SC != PutawayStatus.Processing && !string.IsNullOrEmpty(x.LPN_ID) && x.LPN_ID != "N/A").Select(x => x.LPN_ID).ToList().Distinct().ToList();
                _lpnIds.AddRange(_taskInouteLpn);
                //托盘中有多个LPN库存
                if (_lpnIds.Any())
                {
                    // Stock is then matched by LPN rather than by location, with STAGE excluded.
                    // Rows can therefore come from other locations where those LPNs currently sit.
                    // Each id passes through EscapeSqlLiteral before it is put into the literal.
                    string skuStr = $" AND INV_LOT_LOC_LPN_CASE.LPN_ID IN ('{string.Join("','", _lpnIds.Select(x => EscapeSqlLiteral(x)).ToArray())}') AND INV_LOT_LOC_LPN_CASE.LOC != 'STAGE'";
                    _lotQueryRule = _baseDataRep.SqlQuery<VInvLotLocLpnCaseQueryDTO>(string.Format(SCM.WMS7.Service.Common.DBSql.inv_lot_loc_lpn_case_Sql, skuStr), string.Empty);
                }
                else
                {
                    // With no LPNs found, the query falls back to stock held at this location.
                    string skuStr = $" AND  INV_LOT_LOC_LPN_CASE.LOC='{EscapeSqlLiteral(loc)}' ";
                    _lotQueryRule = _baseDataRep.SqlQuery<VInvLotLocLpnCaseQueryDTO>(string.Format(SCM.WMS7.Service.Common.DBSql.inv_lot_loc_lpn_case_Sql, skuStr), string.Empty);
                }
            }
            else
            {
                string skuStr = $" AND  INV_LOT_LOC_LPN_CASE.LOC='{EscapeSqlLiteral(loc)}' ";
                _lotQueryRule = _baseDataRep.SqlQuery<VInvLotLocLpnCaseQueryDTO>(string.Format(SCM.WMS7.Service.Common.DBSql.inv_lot_loc_lpn_case_Sql, skuStr), string.Empty);
            }
            //补充上架任务单的
            foreach (var putawayTask in generatetaskList.Where(x => x.SUGGEST_LOC == loc))
            {
                // Tasks generated earlier in this run are added as stock rows so that capacity
                // already claimed counts as occupied. Their allocated, picked, hold and take-up
                // amounts stay at their defaults.
                _lotQueryRule.Add(new VInvLotLocLpnCaseQueryDTO()
                {
                    OWNER_ID = putawayTask.OWNER_ID,
                    SKU_OWNER_ID = putawayTask.SKU_OWNER_ID,
                    SKU_ID = putawayTask.SKU_ID,
                    LOT = putawayTask.LOT,
                    KEY_LOT = putawayTask.KEY_LOT,
                    LOC = loc,
                    LPN_ID = putawayTask.LPN_ID,
                    CASE_ID = putawayTask.CASE_ID,
                    INV_QTY = putawayTask.PUTAWAY_QTY.Value,
                    PUTAWAY_QTY = putawayTask.PUTAWAY_QTY.GetDecValue()
                });
            }

            #region 通过库存计算库位属性
            var skuDic = new Dictionary<string, SCM.WMS7.Model.Models.sku>();
            var skuRuleDic = new Dictionary<string, SCM.WMS7.Model.Models.sku_rule>();
            // Rows are grouped by product owner, falling back to stock owner, so that sku and
            // sku_rule are each fetched with one query per owner.
            foreach (var item1 in _lotQueryRule.GroupBy(x => x.SKU_OWNER_ID ?? x.OWNER_ID))
            {
                var skuOwnerId = item1.Key;
                var skuIds = item1.Select(x => x.SKU_ID).Distinct().ToList();
                var skuQuery = repSku.GetByQuery(s => s.OWNER_ID == skuOwnerId && skuIds.Contains(s.SKU_ID));
                if (skuQuery != null && skuQuery.Any())
                {
                    foreach (var itemSku in skuQuery)
                    {
                        // The key is built from the owner and SKU id, in the same form as the
                        // lookup inside the stock loop below.
                        skuDic.Add(new string[] { skuOwnerId, itemSku.SKU_ID }.GenerateUniqueKey(), itemSku);
                    }
                }

                var skuRuleQuery = _baseDataRep.GetByQuery<SCM.WMS7.Model.Models.sku_rule>(s => s.OWNER_ID == skuOwnerId && skuIds.Contains(s.SKU_ID));
                if (skuRuleQuery != null && skuRuleQuery.Any())
                {
                    foreach (var itemSkuRule in skuRuleQuery)
                    {
                        skuRuleDic.Add(new string[] { skuOwnerId, itemSkuRule.SKU_ID }.GenerateUniqueKey(), itemSkuRule);
                    }
                }
            }
            #endregion

            var locValid = new PutawayLocValid();
            locValid.LOC = locModel.LOC;
            locValid.location = locModel.TryMapTo<SCM.WMS7.Model.Models.location, LocationEditDTO>();

            #region 设置LOC信息
            // Case, LPN, SKU and key-lot figures are distinct non-empty values taken over all
            // rows, the added task rows included.
            locValid.LOC_CASE_COUNT = _lotQueryRule.Where(x => !string.IsNullOrEmpty(x.CASE_ID)).Select(x => x.CASE_ID).Distinct().Count();
            locValid.LOC_LPN_COUNT = _lotQueryRule.Where(x => !string.IsNullOrEmpty(x.LPN_ID)).Select(x => x.LPN_ID).Distinct().Count();
            locValid.LOC_SKU_LIST = _lotQueryRule.Where(x => !string.IsNullOrEmpty(x.SKU_ID)).Select(x => x.SKU_ID).Distinct().ToList();

            locValid.LOC_KEY_LOT_LIST = _lotQueryRule.Where(x => !string.IsNullOrEmpty(x.KEY_LOT)).Select(x => x.KEY_LOT).Distinct().ToList();
            // Rows are grouped by LOC. When stock was matched by LPN this dictionary can hold
            // entries for more than one location.
            locValid.LOC_SKU_VAILD = _lotQueryRule.GroupBy(x => x.LOC).ToDictionary(k => k.Key, v => new PutawayLocSkuValid
            {
                LOC = v.First().LOC,
                COUNT = v.Count(),
                SKU_COUNT = v.Select(x => x.SKU_ID).Distinct().Count(),
                LOT_ATT01_COUNT = v.Select(x => x.LOT_ATT01).Distinct().Count(),
                FIFO_COUNT = v.Select(x => x.FIFO).Distinct().Count(),
            });

            // The full row set is exposed, including the rows added from tasks.
            locValid.NOW_LOC_INV_DATAS = _lotQueryRule;

            //LOC属性计算
            var skuLocSkuClassList = new List<string>();
            var skuLocSkuGroupList = new List<string>();

            decimal locQty = 0;
            decimal locWeight = 0;
            decimal locVolume = 0;
            decimal locCount = 0;

            foreach (var item1 in _lotQueryRule)
            {
                // Quantity adds up every row, even rows whose product record was not found.
                locQty += item1.INV_QTY;

                // Uses the product owner when set and the stock owner otherwise, the same owner
                // the dictionaries were filled with.
                var key = new string[] { item1.SKU_OWNER_ID ?? item1.OWNER_ID, item1.SKU_ID }.GenerateUniqueKey();
                // A row with no matching sku record adds nothing to weight, volume, count, classes
                // or groups.
                if (skuDic.ContainsKey(key))
                {
                    var currSku = skuDic[key];
                    // A null weight or volume makes the product null, so the row adds 0. For
                    // example, 4 units at GROSS_WGT 2.5 add 10.
                    locWeight += (item1.INV_QTY * currSku?.GROSS_WGT).GetValueOrDefault();
                    locVolume += (item1.INV_QTY * currSku?.VOLUME).GetValueOrDefault();

                    if (item1.SKU_ID == skumodel.SKU_ID)
                    {
                        // Only free stock of the same SKU id is counted; the owner is not
                        // compared. For example, INV 10, allocated 2, picked 1, hold 0, take-up 3
                        // gives 4.
                        locCount += item1.INV_QTY - item1.ALLOCATED_QTY - item1.PICKED_QTY - item1.HOLD_QTY - item1.TAKEUP_QTY;
                    }

                    // Collects each distinct class that differs from the incoming product's class.
                    if (currSku.SKU_CLASS_ID != skumodel.SKU_CLASS_ID && !skuLocSkuClassList.Contains(currSku.SKU_CLASS_ID))
                    {
                        skuLocSkuClassList.Add(currSku.SKU_CLASS_ID);
                    }

                    if (skuRuleDic.ContainsKey(key))
                    {
                        var currSkuRule = skuRuleDic[key];
                        if (currSkuRule != null)
                        {
                            // When the incoming product has no rule, each group is compared with
                            // null. Distinct groups that differ are collected.
                            if (currSkuRule.SKU_GROUP1 != skuRule?.SKU_GROUP1 && !skuLocSkuGroupList.Contains(currSkuRule.SKU_GROUP1))
                            {
                                skuLocSkuGroupList.Add(currSkuRule.SKU_GROUP1);
                            }
                        }
                    }
                }
            }

            locValid.LOC_SKU_CLASS_LIST = skuLocSkuClassList;
            locValid.LOC_SKU_GROUP_LIST = skuLocSkuGroupList;
            locValid.LOC_QTY = locQty;
            locValid.LOC_WEIGHT = locWeight;
            locValid.LOC_VOLUME = locVolume;
            locValid.LOC_COUNT = locCount;

            locValid.LOC_LPN_TYPE = locModel.LPN_TYPE_SC;
            //补充包含待确认库位
            locValid.LOC_REP_UNCONFIRM_QTY = repUnconfirmLocIds?.Contains(loc) == true ? 1 : 0;

            //包含已经在当前操作中存在的SKU的大类
            locValid.LOC_GROUP_LIST = GetSkuInvLocGroupIds(wmsUnity, putawaydetail.SKU_OWNER_ID ?? putawaydetail.OWNER_ID, putawaydetail.SKU_ID);
            #endregion

            return locValid;
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubles backslashes and single quotes so the value stays inside a quoted SQL
            // literal; for example A'B becomes A''B. Null comes back as null.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 更新货品库位记录(存在则更新最近库位,不存在则新增)
        /// </summary>
        /// <param name="_crud"></param>
        /// <param name="skuloc"></param>
        public void UpdataSkuLoc(CrudRepositoryBase _crud, sku_loc skuloc)
        {
            // The product-location record is keyed by owner and SKU.
            var Model = _crud.GetByID<sku_loc>(skuloc.OWNER_ID, skuloc.SKU_ID);
            if (Model != null)
            {
                // An empty incoming value keeps the stored location, so a caller can update one of
                // the three fields without clearing the others.
                Model.LAST_IN_LOC = string.IsNullOrEmpty(skuloc.LAST_IN_LOC) ? Model.LAST_IN_LOC : skuloc.LAST_IN_LOC;
                Model.LAST_PT_LOC = string.IsNullOrEmpty(skuloc.LAST_PT_LOC) ? Model.LAST_PT_LOC : skuloc.LAST_PT_LOC;
                Model.LAST_PICK_LOC = string.IsNullOrEmpty(skuloc.LAST_PICK_LOC) ? Model.LAST_PICK_LOC : skuloc.LAST_PICK_LOC;
                // The existing record is only filled here. Neither branch saves, so the caller
                // must call SaveChanges.
                AutoFillModelData<sku_loc>(Model);
            }
            else
            {
                AutoFillModelData<sku_loc>(skuloc);
                _crud.Insert<sku_loc>(skuloc);
            }
        }

        /// <summary>
        /// Same as UpdataSkuLoc(_crud, skuloc), run for the given user on the warehouse's own work context and saved at once.
        /// </summary>
        public void UpdataSkuLoc(sku_loc skuloc, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO user, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // The user is set first so the repository below runs as that user on the given
            // warehouse.
            CommonMethod.SetLogicalLoginUser(user, userssid);
            var crud = UnityTool.GetUnityContainer(wh).Resolve<CrudRepositoryBase>();
            UpdataSkuLoc(crud, skuloc);
            // Saves straight away, unlike the repository overload.
            crud.SaveChanges();
        }
        #endregion


        #endregion

        /// <summary>
        ///  更新上架记录单中用到的库存id（上架记录生成是简单的FIFO，修正为上架记录真实对应的库存id:match inv_lot_loc_lpn_id）
        /// </summary>
        /// <param name="details"></param>
        private void UpdatePutawayDetailTransactionIDs(Dictionary<string, putaway_detail> details, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO user, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // Each key is the stock id and each value is the put-away line. Each line is read and
            // saved on its own, so lines already handled stay saved if a later one fails.
            foreach (var item in details)
            {
                //更新上架批次
                UpdatePutawayDetailTransactionID(item.Value.RECEIPT_ID, item.Value.LINE_ID, item.Key, user, userssid, wh);
            }
        }

        /// <summary>
        /// Sets TRANSACTION_ID of one putaway line (receipt + line) to the stock id, for the given user on the warehouse's own work context.
        /// </summary>
        private void UpdatePutawayDetailTransactionID(string receiptId, decimal lineId, string transactionId, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO user, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            CommonMethod.SetLogicalLoginUser(user, userssid);
            var crud = UnityTool.GetUnityContainer(wh).Resolve<CrudRepositoryBase>();
            // Looks up the line by receipt and line number. If none is found the method returns
            // without writing anything.
            var detail = crud.Get<putaway_detail>(d => d.RECEIPT_ID == receiptId && d.LINE_ID == lineId);
            if (detail == null)
            {
                return;
            }
            detail.TRANSACTION_ID = transactionId;
            AutoFillModelData(detail);
            crud.Update(detail);
            crud.SaveChanges();
        }
    }
}
