/*
 * Builds replenishment tasks for one SKU and one target pick location from a list of candidate
 * source inventory rows. InsertReplenishment first works out how many whole units the pick
 * location can still take. It then picks the unit each task is expressed in, sorts and
 * load-ratio-filters the sources, and walks them, taking quantity from each row until the
 * requested quantity and the whole-unit headroom are both used up. For each row it resolves a
 * destination through a chain of fallbacks, can delete older New tasks and checks the template's
 * task cap before building an entity. The collected entities are saved once after the loop, inside
 * a transaction of the method's own unless one is already open or commits are prohibited.
 */
using System;
using Quantum.FrameWorkCore.JsonEx;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.SuggestLocProcessor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// InvInfoService 库存操作相关方法迁移服务
    /// </summary>
    public partial class InvInfoService : BaseService, IService.IOutboundInfoService
    {

        #region 补货生成

        /// <summary>
        /// 生成补货任务
        /// </summary>
        /// <param name="replenishmentPreView">SKU-可补货库存</param>
        /// <param name="repTemplate">补货模板</param>
        /// <param name="vinvenroryList">源头货位库存</param>
        /// <param name="replenishmentQty">补货数量</param>
        /// <param name="skureplenishment">SKU补货配置参数</param>
        /// <param name="identity">记录标识</param>
        /// <param name="LogList">日志</param>
        /// <param name="logentity">记录修改的主表</param>
        /// <param name="_unitofWork">库存操作事务</param>
        public List<SyncResult> InsertReplenishment(ReplenishmentPreViewDTO replenishmentPreView,
            replenishment_template repTemplate, List<ReplenishmentRenturnInv> vinvenroryList,
            decimal replenishmentQty, sku_replenishment skureplenishment, string identity,
            List<string> LogList, replenishment_log logentity, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork = null, bool isExcludeInv = false)
        {

            // sta is the result list: the two destination failures add one N result and return at
            // once, while every other path, including the loop's breaks, ends with one Y result
            // carrying all entities built.
            List<SyncResult> sta = new List<SyncResult>();
            CrudRepository<replenishment> _replenishmentCrud = unity.Resolve<CrudRepository<replenishment>>();
            InboundFunction inboundFunction = unity.Resolve<InboundFunction>();
            InvFunction invFunction = unity.Resolve<InvFunction>();
            string _sessionUserID = UserContext.GetUserSessionID();
            string _loginUser = UserContext.GetLoginUser().UserID;

            // Entities are collected here and written together after the loop rather than one by
            // one, so the save step sees every row's task at once.
            List<replenishment> newReplenishmentList = new List<replenishment>();

            #region 获取补货参数重要参数（补货计划、PACK_ID、TOP_BOTTON_BOUND_UOM_ID）

            IService.ISkuPackService _skuPackService = unity.Resolve<IService.ISkuPackService>();
            CacheLotData _cacheLotData = unity.Resolve<CacheLotData>();
            UnitOfWorkWrap<scmwmsContext> unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // Each entity is also added to replenishmentTableData as a temporary item as soon as
            // it is built, before the save step runs.
            ITemporaryInsertData<replenishment> replenishmentTableData = unity.Resolve<ITemporaryInsertData<replenishment>>();

            //是否启用删除旧补货任务开关
            bool delFlag = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10160");
            //是否开启LPN属性开关
            bool _IsOpenLpnAttribute = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10177");

            //拣货位可补整件数
            decimal real = 0;

            // real, the count of whole bound units the pick location can still take, is computed
            // only for order mode with fill mode 20, or for SkuRep templates without
            // RESTRICT_MATCH_REP_TASK whose level is neither Pallet nor Box2Bottle; otherwise it
            // stays 0 and only replenishmentQty drives the loop.
            if ((repTemplate.REPLENISHMENT_MODE == ReplenishmentMode.ORDER && repTemplate.REPLENISHMENT_FILL_MODE == "20")
                || (!replenishmentPreView.RESTRICT_MATCH_REP_TASK && repTemplate.REPLENISHMENT_TYPE == "SkuRep" && skureplenishment.REPLENISHMEN_LEVEL.IsNotIn(SkuReplenishmenLevel.Pallet.Ordinal().ToDigit(), SkuReplenishmenLevel.Box2Bottle.Ordinal().ToDigit())))//消化订单补满 //小包装补货不考虑托盘补货信息
            {

                #region 获取托补货数

                _skuPackService.Init(replenishmentPreView.PACK_ID);
                // pieceNum is the PACK_QTY of the SKU's TOP_BOTTON_BOUND_UOM_ID unit in the
                // preview's pack; a missing PACK_QTY becomes 0.
                decimal pieceNum = _skuPackService.GetPack(skureplenishment.TOP_BOTTON_BOUND_UOM_ID).PACK_QTY ?? 0M;

                decimal availableNum = replenishmentPreView.AVAILABLE_QTY ?? 0M;
                
                if (repTemplate.REPLENISHMENT_TYPE == "SkuRep")
                {
                    // For SkuRep the quantity already requested is counted as if it were on the
                    // location, so the headroom only covers space left after it arrives.
                    availableNum = availableNum + replenishmentQty;
                }
                // E.g. LOC_MAX_QTY 100, AVAILABLE_QTY 30 and a SkuRep request of 20 give (100 -
                // 50) / 12 = 4.1666..., which is not rounded; a null LOC_MAX_QTY makes the
                // difference null, so the ?? turns it into 0.
                real = (replenishmentPreView.LOC_MAX_QTY - availableNum ?? 0M) / pieceNum;
                // A location already above its maximum gives a negative headroom, which is clamped
                // to 0 so the top-up step below never runs for it.
                if (real < 0)
                    real = 0;
                if (replenishmentPreView.MAX_WHOLE_QTY.HasValue)
                {
                    // MAX_WHOLE_QTY, when present, caps the headroom, e.g. 4.1666... with a cap of
                    // 3 becomes 3.
                    real = Math.Min(real, replenishmentPreView.MAX_WHOLE_QTY.Value);
                }
                #endregion

            }

            #endregion 获取补货参数重要参数（补货计划、PACK_ID、TOP_BOTTON_BOUND_UOM_ID）

            #region 获取补货目标包装单位相关

            //目标包装单位默认是托盘
            string topBottonBoundUomId = skureplenishment.TOP_BOTTON_BOUND_UOM_ID;
            // An empty bound unit falls back to code 1, and this value is what the max-stock
            // top-up step passes to GetPack for its whole-unit arithmetic.
            if (string.IsNullOrEmpty(topBottonBoundUomId))
            {
                topBottonBoundUomId = "1";
            }
            //单位uom
            string uom = string.Empty;
            // PACK and SkuRep templates take the unit from the SKU's REPLENISHMEN_LEVEL, CASE and
            // LPN templates use fixed codes, and any other type uses code 1.
            switch (repTemplate.REPLENISHMENT_TYPE)
            {
                case "PACK":
                case "SkuRep":
                    if (skureplenishment.REPLENISHMEN_LEVEL == SkuReplenishmenLevel.Pallet.Ordinal().ToDigit())
                    {
                        uom = "4";
                    }
                    else if (skureplenishment.REPLENISHMEN_LEVEL.IsIn(SkuReplenishmenLevel.Carton.Ordinal().ToDigit(), SkuReplenishmenLevel.Box2Bottle.Ordinal().ToDigit()))
                    {
                        uom = "3";
                    }
                    else
                    {
                        uom = "1";
                    }
                    break;

                case "CASE": uom = "3"; break;
                case "LPN": uom = "4"; break;
                default: uom = "1"; break;
            }

            #endregion 获取补货目标包装单位

            //按托盘补货时，优先使用与补货数量最接近的库存
            if (uom == SkuReplenishmenLevel.Pallet.Ordinal().ToString())
            {
                // Sources are ordered by the absolute value that GetDecReduce returns for the
                // request and each row's quantity; OrderBy is stable, so rows with equal keys keep
                // their incoming order.
                vinvenroryList = vinvenroryList.OrderBy(p => Math.Abs(CommonMethod.GetDecReduce(replenishmentQty, p.AVAILABLE_QTY))).ToList();
            }
            // The load-ratio filter runs after sorting; Where keeps the sorted order, and rows it
            // drops are never considered by the loop.
            vinvenroryList = LpnReplenishmentFilter(unity, repTemplate, vinvenroryList);
            foreach (var inv in vinvenroryList)
            {
                // The flags and AVAILABLE_QTY changes made in this loop land on the caller's row
                // objects, since sorting and filtering only build new lists of the same objects,
                // so they stay visible after the method returns.
                if (inv.IsUnavailable) continue;
                // The loop stops only once both the request and the headroom are used up; while
                // either remains, later rows are still visited.
                if (replenishmentQty <= 0 && real <= 0)
                {
                    break;
                }
                string packId = replenishmentPreView.PACK_ID;
                // With IsUsedInvPack on, a row with a lot takes its pack from that lot, and a row
                // without one takes it from invMap keyed by the row object; if neither yields a
                // pack, the preview's PACK_ID stays.
                if (IsUsedInvPack && !string.IsNullOrEmpty(inv.LOT))
                {
                    // The lot must be registered before GetLot is called, because GetLot takes no
                    // argument and reads the lot last registered.
                    _cacheLotData.Register(inv.LOT);
                    var lot = _cacheLotData.GetLot();
                    if (lot != null)
                    {
                        packId = lot.PACK_ID;
                    }
                }
                else if (IsUsedInvPack && invMap != null && invMap.ContainsKey(inv))
                {
                    packId = invMap[inv].PACK_ID;
                }

                // The pack service is re-initialized with this row's pack, so pack, minPack and
                // the later GetPack call in this iteration refer to it rather than to the
                // preview's pack.
                _skuPackService.Init(packId);
                pack_detail pack = _skuPackService.GetPack(uom);

                #region 计算补货数量

                // minPack is the quantity of one uom unit in this row's pack; it becomes the
                // task's PACK_QTY and the step for carton rounding.
                var minPack = pack.PACK_QTY ?? 0;

                decimal taskQty = decimal.Zero;
                decimal avail_qty = inv.AVAILABLE_QTY ?? 0M;
                // oldinvqty keeps the row's quantity before this iteration changes AVAILABLE_QTY;
                // later steps compare taskQty with it to tell whether the whole row is being
                // moved.
                decimal oldinvqty = avail_qty;

                #endregion 计算补货数量

                #region 按整件补货数补足

                // With a request outstanding, the whole row is first taken as taskQty and the row
                // is marked used; the branches below then decide how much of it the task keeps and
                // what stays on the row.
                if (replenishmentQty > 0)
                {
                    //本次补货数量
                    taskQty = CommonMethod.GetDecValue(inv.AVAILABLE_QTY);
                    //无论是否是整箱拼托都免去当前货位再次补货
                    inv.IsUnavailable = true;

                    if (taskQty >= replenishmentQty)
                    {
                        //出现补货量大于波次建议需求量，而其他货位的库存无法生成补货量
                        if (repTemplate.REPLENISHMENT_MODE != ReplenishmentMode.Manual && repTemplate.REPLENISHMENT_FILL_MODE == "30")
                        {
                            // In fill mode 30 outside manual mode the whole row goes into the
                            // task, the request is reset to the stock left on other unused rows at
                            // the same owner, SKU and location, and every other unused row with
                            // stock is marked unavailable. E.g. a row of 50 for a request of 30
                            // gives a task of 50; a second row of 20 at that location sets the
                            // request to 20.
                            replenishmentQty = 0;
                            inv.AVAILABLE_QTY = 0;
                            foreach (var item in vinvenroryList.Where(n => n.IsUnavailable == false && (n.AVAILABLE_QTY ?? 0) > 0))
                            {
                                if (item.OWNER_ID == inv.OWNER_ID && item.SKU_ID == inv.SKU_ID && item.LOC == inv.LOC)
                                    replenishmentQty += item.AVAILABLE_QTY ?? 0M;
                                else
                                    item.IsUnavailable = true;
                            }
                        }
                        //小整件补货模式
                        else if (repTemplate.REPLENISHMENT_TYPE.ToUpper() == "PACK" || (repTemplate.REPLENISHMENT_TYPE == "SkuRep" && skureplenishment.REPLENISHMEN_LEVEL.IsNotIn(SkuReplenishmenLevel.Pallet.Ordinal().ToDigit(), SkuReplenishmenLevel.Box2Bottle.Ordinal().ToDigit())))//小整件补货模式（SkuRep 补货模式小包装补货不考虑托盘补货信息）
                        {
                            // The task takes exactly the remaining request and the row keeps the
                            // rest, e.g. a row of 50 for a request of 30 gives a task of 30 and
                            // leaves 20 on the row for the top-up step.
                            taskQty = replenishmentQty;
                            inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - replenishmentQty;
                            replenishmentQty = 0;
                        }
                        else
                        {
                            // Here the whole row is moved and the request counts as met, even when
                            // the row held more than was asked.
                            inv.AVAILABLE_QTY = 0;
                            replenishmentQty = 0;
                        }

                    }
                    else
                    {
                        //下的数量不足库存时，一定会把货位置为0的。下次也不会补了。
                        replenishmentQty -= taskQty;
                        // E.g. a request of 30 against a row of 12 gives a task of 12, lowers the
                        // request to 18 for the next row and empties this one.
                        inv.AVAILABLE_QTY = 0;
                    }
                }

                #endregion 按整件补货数补足

                #region 按拣货位最大库存补足

                // The top-up runs only when the row still has stock after the request step, the
                // request is fully met and headroom remains; a row emptied above never enters it.
                if (inv.AVAILABLE_QTY > 0 && replenishmentQty == 0 && real > 0)
                {
                    decimal availpack = _skuPackService.GetPack(topBottonBoundUomId).PACK_QTY ?? 0M;
                    //补货的时候，考虑整件数
                    decimal num = (inv.AVAILABLE_QTY ?? 0M) % availpack;
                    decimal num2 = ((inv.AVAILABLE_QTY ?? 0M) - num) / availpack;
                    decimal num3 = Math.Floor(num2);
                    decimal num4 = 0;
                    if (num3 > 0)
                    {
                        // num4, what this row adds, is capped by the headroom, e.g. num3 1 with
                        // real 4 gives num4 1 and leaves real at 3, while num3 4 with real
                        // 4.1666... takes 4.1666... and zeroes real.
                        if (num3 >= real)
                        {
                            num4 = real;
                            real = 0;
                        }
                        else
                        {
                            num4 = num3;
                            real -= num3;
                        }

                        // The top-up adds to a partial task or starts one when the request step
                        // took nothing; a task already equal to the row's original quantity is
                        // left as it is. Continuing the small-unit example, task 30 plus one unit
                        // of 12 gives 42.
                        if (taskQty > 0 && taskQty != oldinvqty)
                        {
                            taskQty += num4 * availpack;
                        }
                        else if (taskQty == 0)
                        {
                            taskQty = num4 * availpack;
                        }
                    }

                    // Rounding applies only when the task is not the whole original row and the
                    // level is not Split.
                    if (taskQty != oldinvqty && skureplenishment.REPLENISHMEN_LEVEL != SkuReplenishmenLevel.Split.Ordinal().ToDigit())
                    {
                        //外箱补货时按整箱补齐
                        if (skureplenishment.REPLENISHMEN_LEVEL == SkuReplenishmenLevel.Carton.Ordinal().ToDigit())
                        {
                            // A task that is not a multiple of minPack is raised to the next
                            // multiple. E.g. minPack 12, task 42 and a row of 50: 42 % 12 = 6, the
                            // task becomes 48, which fits in 50, and the row loses the 6 added.
                            var quantity = taskQty % minPack;

                            if (quantity != 0)
                            {
                                decimal task = taskQty;
                                taskQty = taskQty - quantity + minPack;

                                //计算的补货的数量必须小于或者等于库存可补货的数量
                                if (taskQty > oldinvqty)
                                {
                                    // E.g. the same task of 42 from a row of 45: 48 exceeds 45, so
                                    // the task drops back to 36 and the request is set to 12, so
                                    // the request step runs again on the next row.
                                    taskQty -= minPack;
                                    replenishmentQty = minPack;
                                }

                                //替换库存有足够补足一个minPack的数量时才扣减库存
                                if (taskQty > task)
                                {
                                    // Only the amount added by rounding is taken off the row; when
                                    // the cap pulled the task below its value before rounding, the
                                    // row is not debited.
                                    inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - (taskQty - task);
                                }
                            }
                        }
                        else
                        {
                            //拣货位与动态区域分离：拣货位不考虑这个问题，是按照拣货位得到真正的补货数量
                            taskQty = oldinvqty;
                        }
                    }
                }
                //补货模式，除了手动模式，动态亏口按照整件来执行
                else if (taskQty != oldinvqty && repTemplate.REPLENISHMENT_MODE != ReplenishmentMode.Manual && skureplenishment.REPLENISHMEN_LEVEL != SkuReplenishmenLevel.Split.Ordinal().ToDigit())
                {
                    //外箱补货时按整箱补齐
                    if (skureplenishment.REPLENISHMEN_LEVEL == SkuReplenishmenLevel.Carton.Ordinal().ToDigit())
                    {
                        // Reached when the top-up did not run: outside manual mode and at a
                        // non-Split level, a task that is not the whole row gets the same carton
                        // rounding as above, and any other level takes the row's whole original
                        // quantity.
                        var quantity = taskQty % minPack;

                        if (quantity != 0)
                        {
                            decimal task = taskQty;
                            taskQty = taskQty - quantity + minPack;

                            // As in the top-up path, a rounded task above the row's original
                            // quantity drops back by one minPack and leaves minPack as the request
                            // for later rows.
                            if (taskQty > oldinvqty)
                            {
                                taskQty -= minPack;
                                replenishmentQty = minPack;
                            }

                            //替换库存有足够补足一个minPack的数量时才扣减库存
                            if (taskQty > task)
                            {
                                inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - (taskQty - task);
                            }
                        }
                    }
                    else
                    {
                        //拣货位与动态区域分离：拣货位不考虑这个问题，是按照拣货位得到真正的补货数量
                        taskQty = oldinvqty;
                    }
                }

                #endregion 按拣货位最大库存补足

                // The destination is tried in order from the preview's LOC, a dynamic suggestion,
                // a location group and the put-away rules; each step runs only while unionLoc is
                // still empty.
                string unionLoc = "";
                CommonMethod.InsertLog(LogList, C.R("InvInfoService_000620"), false);

                //优先使用指定货位
                if (string.IsNullOrEmpty(unionLoc) && !string.IsNullOrWhiteSpace(replenishmentPreView.LOC))
                {
                    unionLoc = replenishmentPreView.LOC;
                    CommonMethod.InsertLog(LogList, C.R("InvInfoService_000621"), false, unionLoc);
                }
                //按照动态补货设置推荐货位
                if (string.IsNullOrEmpty(unionLoc) && skureplenishment.TO_LOC_TYPE == SkuReplenishmentToLocType.Dynamic.OrdinalCode())
                {
                    IReplenishmentSuggestLocFactory suggestLocFactory = unity.Resolve<IReplenishmentSuggestLocFactory>();
                    suggestLocFactory.DynamicLocUsage = DynamicLocUsage;
                    IReplenishmentSuggestLocProcessor suggestLocProcessor = suggestLocFactory.Create(skureplenishment);
                    // Exactly one suggested location is requested; the batch count of 100 is
                    // passed through to the processor.
                    SuggestLocOptions suggestLocOptions = new SuggestLocOptions() { SuggestLocQty = 1, SuggestLocBatchCount = 100 };
                    unionLoc = suggestLocProcessor.CalculatorToLoc(replenishmentPreView, inv, suggestLocOptions, packId);
                    // An empty dynamic suggestion ends the whole call with an N result, and
                    // entities built for earlier rows are not passed to the save step.
                    if (string.IsNullOrEmpty(unionLoc))
                    {
                        sta.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format("{0}[{1}]固定补货建议货位为空,请检查补货上架规则", C.R("SKU_ID"), skureplenishment.SKU_ID) });
                        return sta;
                    }
                    CommonMethod.InsertLog(LogList, C.R("使用动态补货设置货位 ToLoc : {0}"), false, unionLoc);
                }
                //按照货物组推荐货位
                if (string.IsNullOrEmpty(unionLoc) && !string.IsNullOrWhiteSpace(replenishmentPreView.LOC_GROUP) && skureplenishment.TO_LOC_TYPE == SkuReplenishmentToLocType.LocGroup.OrdinalCode())
                {
                    // Location-group rows for this owner and SKU are searched first; failing that,
                    // the first entry of any SKU in locGroupReplenishmentInvs is used.
                    List<replenishmentInv> skuLocGroupInvs = locGroupReplenishmentInvs.Where(n => n.OWNER_ID == replenishmentPreView.OWNER_ID && n.SKU_ID == replenishmentPreView.SKU_ID).ToList();
                    if (skuLocGroupInvs.Any())
                    {
                        unionLoc = skuLocGroupInvs.First().LOC;
                    }
                    if (string.IsNullOrWhiteSpace(unionLoc) && locGroupReplenishmentInvs.Any())
                    {
                        unionLoc = locGroupReplenishmentInvs.First().LOC;
                    }
                    if (string.IsNullOrEmpty(unionLoc))
                    {
                        sta.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = string.Format("{0}[{1}]货物组货位为空", C.R("SKU_ID"), skureplenishment.SKU_ID) });
                        return sta;
                    }
                    CommonMethod.InsertLog(LogList, C.R("InvInfoService_000622"), false, unionLoc);
                }
                //按照补货上架规则推荐货位
                if (string.IsNullOrEmpty(unionLoc) && string.IsNullOrEmpty(skureplenishment.TO_LOC_TYPE))
                {
                    // Put-away lines are built from this row and task quantity, and the location
                    // comes from OTHER_INFO of the first result, but only when no result has IS_OK
                    // N.
                    List<putaway_detail> putawayDetailList = SetPutawayDetail(replenishmentPreView, inv, taskQty, minPack);
                    List<SyncResult> sta1 = inboundFunction.GeneratePutawayLoc(unity, putawayDetailList, PutawayType.RepPutaway, replenishmentPreView.TO_LOC_USAGE);
                    if (sta1.FirstOrDefault(f => f.IS_OK == "N") == null)
                    {
                        var firstResult = sta1.FirstOrDefault();
                        if (firstResult != null)
                        {
                            unionLoc = firstResult.OTHER_INFO;
                        }
                    }
                    CommonMethod.InsertLog(LogList, C.R("InvInfoService_000623"), false, unionLoc);
                    //动态货位
                    if (string.IsNullOrEmpty(unionLoc) && skureplenishment.IS_DYNAMIC.Trim().ToUpper() == "Y")
                    {
                        var where = $" AND LOCATION.LOC_USAGE_SC = 'DPieceLoc'  ";
                        // A DYNAMIC_LOC_QTY of 0 passes 99999 as the range, and the first location
                        // the DPieceLoc query returns is used.
                        var rangeQty = skureplenishment.DYNAMIC_LOC_QTY == 0 ? new decimal(99999) : skureplenishment.DYNAMIC_LOC_QTY;    //0=不做限制

                        var dynamicLocList = CommonMethod.GetDataObjectList<List<string>>(_unitofWork.DataContext, DBSql.GetRepInvSql("INV_DPIECELOC", _unitofWork.DataContext.Database, 1, where, rangeQty.ToString()));
                        if (dynamicLocList != null && dynamicLocList.Count > 0)
                        {
                            unionLoc = dynamicLocList[0].ToString();
                        }
                        CommonMethod.InsertLog(LogList, C.R("InvInfoService_000624"), false, unionLoc);
                    }
                }
                CommonMethod.InsertLog(LogList, $"{C.R("InvInfoService_000625")}<b style ='color:red'>{{0}}</b>", false, unionLoc);
                //有补货库位或开启LPN属性开关，生成补货任务
                if (!string.IsNullOrWhiteSpace(unionLoc) | _IsOpenLpnAttribute)
                {
                    //存在相同补货模板、货主、SKU且状态为新建的旧补货任务时，先删除旧补货任务再生成新补货任务
                    if (!string.IsNullOrWhiteSpace(repTemplate.IS_DELETE_HISTORY_TASK) && repTemplate.IS_DELETE_HISTORY_TASK == "Y")
                    {
                        CommonMethod.InsertLog(LogList, C.R("InvInfoService_000626."), false, repTemplate.IS_DELETE_HISTORY_TASK);
                        CommonMethod.InsertLog(LogList, C.R("InvInfoService_000627.  "), true, repTemplate.REPLENISHMENT_TEMPLATE_ID, replenishmentPreView.OWNER_ID, replenishmentPreView.SKU_ID);
                        // New-status tasks for this template, owner and SKU are read, up to 99999,
                        // and deleted; their summed REP_QTY is kept so it can be added back to the
                        // request.
                        SearchParameters param = new SearchParameters();
                        param.PageInfo.PageSize = 99999;
                        param.QueryModel.Items.Add(new ConditionItem() { Field = "REPLENISHMENT_TEMPLATE_ID", Method = QueryMethod.EqualTo, Value = repTemplate.REPLENISHMENT_TEMPLATE_ID });
                        param.QueryModel.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.EqualTo, Value = replenishmentPreView.OWNER_ID });
                        param.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.EqualTo, Value = replenishmentPreView.SKU_ID });
                        param.QueryModel.Items.Add(new ConditionItem() { Field = "REPLENISHMENT_STATUS_SC", Method = QueryMethod.EqualTo, Value = ReplenishmentStatus.New });


                        List<replenishment> invReplenishmentModelList = _replenishmentCrud.GetByPage(param).ToList();
                        decimal invReplenishmentModalSumQty = 0;
                        if (invReplenishmentModelList != null && invReplenishmentModelList.Count > 0)
                        {
                            invReplenishmentModalSumQty = CommonMethod.GetDecValue(invReplenishmentModelList.Sum(s => s.REP_QTY));

                            CommonMethod.InsertLog(LogList, C.R("InvInfoService_000628"), false, invReplenishmentModelList.Count.ToString());
                            foreach (var rep in invReplenishmentModelList)
                            {
                                CommonMethod.InsertLog(LogList, C.R("InvInfoService_000629"), false, rep.ToJson());
                                _replenishmentCrud.Delete(rep);
                            }
                        }
                        else
                        {
                            CommonMethod.InsertLog(LogList, C.R("InvInfoService_000630"), false);
                        }
                        CommonMethod.InsertLog(LogList, C.R("InvInfoService_000631"), true);
                        // With SYS-10160 off the flag is cleared on the in-memory template, so
                        // later rows in this loop, and any other code holding the same template
                        // object, skip the deletion; with it on, the check runs again for each
                        // later row.
                        if (!delFlag)
                        {
                            repTemplate.IS_DELETE_HISTORY_TASK = "N";
                        }
                        CommonMethod.InsertLog(LogList, C.R("InvInfoService_000632"), false);
                        //考虑已删除的补货任务数量进行下一轮的运算
                        replenishmentQty = replenishmentQty + invReplenishmentModalSumQty;
                        CommonMethod.InsertLog(LogList, C.R("InvInfoService_000633"), true, replenishmentPreView.OWNER_ID, replenishmentPreView.SKU_ID + "-" + replenishmentPreView.SKU_NAME, (replenishmentQty + taskQty).ToString());
                    }

                    #region 判断补货任务是否达到最大补货任务数

                    // The cap counts New tasks of this template across all owners and SKUs; only a
                    // count above REPLENISHMENT_MAX_COUNT stops the loop, and the break keeps the
                    // entities already collected, which are still saved below.
                    if (repTemplate.REPLENISHMENT_MAX_COUNT > 0)
                    {
                        SearchParameters param = new SearchParameters();
                        param.PageInfo.PageSize = 99999;
                        param.QueryModel.Items.Add(new ConditionItem() { Field = "REPLENISHMENT_TEMPLATE_ID", Method = QueryMethod.EqualTo, Value = repTemplate.REPLENISHMENT_TEMPLATE_ID });
                        param.QueryModel.Items.Add(new ConditionItem() { Field = "REPLENISHMENT_STATUS_SC", Method = QueryMethod.EqualTo, Value = ReplenishmentStatus.New });

                        List<replenishment> invReplenishmentModelList = _replenishmentCrud.GetByPage(param).ToList();
                        CommonMethod.InsertLog(LogList, C.R("InvInfoService_000634"), false, repTemplate.REPLENISHMENT_TEMPLATE_ID, repTemplate.REPLENISHMENT_MAX_COUNT.ToString(), invReplenishmentModelList.Count().ToString());
                        if (invReplenishmentModelList.Count > repTemplate.REPLENISHMENT_MAX_COUNT)
                        {
                            CommonMethod.InsertLog(LogList, C.R("InvInfoService_000635"), false, repTemplate.REPLENISHMENT_TEMPLATE_ID, repTemplate.REPLENISHMENT_MAX_COUNT.ToString(), invReplenishmentModelList.Count().ToString());
                            break; // 不继续生成补货任务了
                        }
                    }
                    #endregion

                    // SKU_OWNER_ID is filled once on the preview, from the owner's SKU_OWNER_ID or
                    // else the owner itself, and later rows reuse that value.
                    if (string.IsNullOrEmpty(replenishmentPreView.SKU_OWNER_ID))
                    {
                        var ownerTemp = unity.Resolve<CrudRepository<owner>>().GetByID(replenishmentPreView.OWNER_ID);
                        if (ownerTemp == null || string.IsNullOrEmpty(ownerTemp.SKU_OWNER_ID))
                        {
                            replenishmentPreView.SKU_OWNER_ID = replenishmentPreView.OWNER_ID;
                        }
                        else
                        {
                            replenishmentPreView.SKU_OWNER_ID = ownerTemp.SKU_OWNER_ID;
                        }
                    }
                    replenishment entity = new replenishment();
                    entity.REPLENISHMENT_ID = _nextNumberGenService.GenNextNumStr("REPLENISHMENT");
                    entity.REPLENISHMENT_IDENTITY = identity;
                    // PRIPRITY is read from a string with decimal.Parse, so a value that is not a
                    // number makes this call throw.
                    entity.PRIPRITY = CommonMethod.GetDecValue(decimal.Parse(replenishmentPreView.PRIPRITY));
                    entity.REPLENISHMENT_TEMPLATE_ID = repTemplate.REPLENISHMENT_TEMPLATE_ID;
                    entity.REPLENISHMENT_TEMPLATE_NAME = repTemplate.REPLENISHMENT_TEMPLATE_NAME;
                    entity.REPLENISHMENT_MODE = repTemplate.REPLENISHMENT_MODE;
                    entity.REPLENISHMENT_EXECUTE_MODE = repTemplate.REPLENISHMENT_EXECUTE_MODE;
                    entity.REPLENISHMENT_STATUS_SC = "10";
                    entity.MOVE_ID = "";
                    entity.OWNER_ID = replenishmentPreView.OWNER_ID;
                    entity.SKU_OWNER_ID = replenishmentPreView.SKU_OWNER_ID;
                    entity.SKU_ID = replenishmentPreView.SKU_ID;
                    entity.SKU_NAME = replenishmentPreView.SKU_NAME;
                    // Task and planned quantity both start at the computed taskQty, and the
                    // confirmed quantity starts at 0.
                    entity.REP_TASK_QTY = taskQty;
                    entity.REP_QTY = taskQty;
                    entity.REP_CONFIRM_QTY = 0;
                    entity.PACK_ID = packId;
                    // Unit and per-unit quantity come from the uom pack level of this row's pack,
                    // not from the preview's pack.
                    entity.UOM_ID = pack.UOM_ID;
                    entity.EA_UOM_ID = "EA";
                    entity.PACK_QTY = minPack;
                    entity.FROM_LOC = inv.LOC;
                    entity.FROM_LPN_ID = inv.LPN_ID;
                    entity.FROM_CASE_ID = inv.CASE_ID;
                    entity.TO_LOC = unionLoc;
                    entity.TO_LOC_PLACEHOLDER = replenishmentPreView.TO_LOC_PLACEHOLDER;
                    // The target LPN and case are the same as the source's.
                    entity.TO_LPN_ID = inv.LPN_ID;
                    entity.TO_CASE_ID = inv.CASE_ID;
                    entity.TRANSIT_LOC = "";
                    entity.IS_PRINT = "N";
                    entity.PRINT_BY = "";
                    entity.PRINT_DATE = default(DateTime);
                    entity.ASSIGN_BY = "";
                    entity.ASSIGN_DATE = default(DateTime);
                    entity.REQUEST_REP_DATE = default(DateTime);
                    entity.EXECUTE_BY = "";
                    entity.EXECUTE_DATE = default(DateTime);
                    // This replaces the identity assigned above; a null logentity leaves it empty.
                    entity.REPLENISHMENT_IDENTITY = logentity == null ? "" : logentity.REPLENISHMENT_IDENTITY;
                    entity.SHIPPING_ORDER_ID = replenishmentPreView.SHIPPING_ORDER_ID;
                    entity.ORDER_LINE_ID = replenishmentPreView.ORDER_LINE_ID;
                    entity.WAVE_ID = replenishmentPreView.WAVE_ID;
                    entity.REPLENISHMENT_TYPE = repTemplate.REPLENISHMENT_TYPE;
                    entity.IS_PUSH_REPTASK = string.IsNullOrEmpty(repTemplate.IS_PUSH_REPTASK) ? "N" : repTemplate.IS_PUSH_REPTASK;
                    // Lot attributes, factory, storage location and dates are copied from the
                    // source row, and ORIGINAL_LOT keeps its lot.
                    entity.LOT_ATTR01 = inv.LOT_ATTR01;
                    entity.LOT_ATTR02 = inv.LOT_ATTR02;
                    entity.LOT_ATTR03 = inv.LOT_ATTR03;
                    entity.LOT_ATTR04 = inv.LOT_ATTR04;
                    entity.LOT_ATTR05 = inv.LOT_ATTR05;
                    entity.LOT_ATTR06 = inv.LOT_ATTR06;
                    entity.LOT_ATTR07 = inv.LOT_ATTR07;
                    entity.LOT_ATTR08 = inv.LOT_ATTR08;
                    entity.LOT_ATTR09 = inv.LOT_ATTR09;
                    entity.LOT_ATTR10 = inv.LOT_ATTR10;
                    entity.LOT_ATTR11 = inv.LOT_ATTR11;
                    entity.LOT_ATTR12 = inv.LOT_ATTR12;
                    entity.LOT_ATTR13 = inv.LOT_ATTR13;
                    entity.LOT_ATTR14 = inv.LOT_ATTR14;
                    entity.LOT_ATTR15 = inv.LOT_ATTR15;
                    entity.LOT_ATTR16 = inv.LOT_ATTR16;
                    entity.LOT_ATTR17 = inv.LOT_ATTR17;
                    entity.LOT_ATTR18 = inv.LOT_ATTR18;
                    entity.LOT_ATTR19 = inv.LOT_ATTR19;
                    entity.LOT_ATTR20 = inv.LOT_ATTR20;
                    entity.LOT_ATTR21 = inv.LOT_ATTR21;
                    entity.LOT_ATTR22 = inv.LOT_ATTR22;
                    entity.LOT_ATTR23 = inv.LOT_ATTR23;
                    entity.LOT_ATTR24 = inv.LOT_ATTR24;
                    entity.LOT_ATTR25 = inv.LOT_ATTR25;
                    entity.LOT_ATTR26 = inv.LOT_ATTR26;
                    entity.LOT_ATTR27 = inv.LOT_ATTR27;
                    entity.LOT_ATTR28 = inv.LOT_ATTR28;
                    entity.LOT_ATTR29 = inv.LOT_ATTR29;
                    entity.LOT_ATTR30 = inv.LOT_ATTR30;
                    entity.FACTORY_CODE = inv.FACTORY_CODE;
                    entity.STORAGE_LOCATION = inv.STORAGE_LOCATION;
                    entity.SKU_PROPERTY = inv.SKU_PROPERTY;
                    entity.EXTERNAL_LOT = inv.EXTERNAL_LOT;
                    entity.PRODUCE_DATE = inv.PRODUCE_DATE;
                    entity.RECEIPT_DATE = inv.RECEIPT_DATE;
                    entity.EXPIRE_DATE = inv.EXPIRE_DATE;
                    entity.ORIGINAL_LOT = inv.LOT;
                    entity.IS_CREATE_DEVICE_TASK = repTemplate.IS_GENERATE_DEVICE_TASK;
                    // The ORIGINAL_ fields capture the source LPN and target location exactly as
                    // first assigned.
                    entity.ORIGINAL_FROM_LPN_ID = entity.FROM_LPN_ID;
                    entity.ORIGINAL_TO_LOC = entity.TO_LOC;
                    if (replenishmentPreView.UDfSetting != null)
                    {
                        // Extend receives the preview's UDF settings together with the REP_
                        // prefix.
                        entity.Extend<replenishment, UDFSettingDTO>(replenishmentPreView.UDfSetting, "REP_");
                    }

                    //如果库存单的超量入库状态不为空，则同步到补货任务记录中（回写补货单）
                    if (!string.IsNullOrEmpty(ExcessStockupStatus))
                    {
                        // A non-empty ExcessStockupStatus on the service is copied to the task;
                        // otherwise the task is marked None.
                        entity.EXCESS_STOCKUP_STATUS_SC = ExcessStockupStatus;
                    }
                    else
                    {
                        entity.EXCESS_STOCKUP_STATUS_SC = ReplenishmentExcessStockupStatus.None;
                    }
                    entity.STOCKUP_DIFFERENT_FIELD = replenishmentPreView.STOCKUP_DIFFERENT_FIELD;
                    entity.EXCESS_STOCKUP_QTY = 0;
                    // AutoFillModelData and ConvertNULL run only after every field has been set.
                    AutoFillModelData(entity, true);
                    CommonMethod.ConvertNULL(entity, true);
                    newReplenishmentList.Add(entity);
                    replenishmentTableData.AddTemporaryItem(entity);

                }
                else
                {
                    CommonMethod.InsertLog(LogList, $"<b style='color:red'>★{C.R("InvInfoService_000637")}</b>", true, replenishmentPreView.OWNER_ID, $"{replenishmentPreView.SKU_ID}-{replenishmentPreView.SKU_NAME}", replenishmentPreView.REP_TASK_QTY.ToString());
                    replenishmentQty = 0;
                    break;
                }
            }

            // When nothing was built, no transaction is opened and the Y result carries an empty
            // list.
            if (newReplenishmentList.Count>0)
            {
                Action insertReplenishmentAction = () =>
                {
                    InsertReplenishment(newReplenishmentList, replenishmentPreView, repTemplate, LogList, unity, _unitofWork, unitofWorkWrap, _replenishmentCrud);
                };

                // An already open transaction, or a wrapper that forbids commits, makes the insert
                // run without a commit of its own, inside the caller's work.
                if (_unitofWork.DataContext.Database.CurrentTransaction != null||unitofWorkWrap.IsProhibitCommit)
                {
                    insertReplenishmentAction();
                }
                else
                {
                    // Otherwise a transaction is opened here; on failure OnlyCommitToUnitOfWork
                    // and Reset are called before the rollback, and the exception is then
                    // rethrown.
                    using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            insertReplenishmentAction();

                            transaction.Commit();
                        }
                        catch(Exception exp)
                        {
                            unitofWorkWrap.OnlyCommitToUnitOfWork();

                            _unitofWork.Reset();

                            transaction.Rollback();

                            throw exp;
                        }
                    }
                }
            }
            // The Y result lists the entities built, including when the loop stopped early through
            // a break.
            sta.Add(new SyncResult() { WH_ID = repTemplate.WH_ID, DATA_ID = repTemplate.REPLENISHMENT_TEMPLATE_ID, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = string.Format(C.R("InvInfoService_000638"), replenishmentPreView.OWNER_ID, replenishmentPreView.SKU_ID), DATA = newReplenishmentList });
            return sta;
        }
        #endregion 补货生成

        /// <summary>
        /// LPN filter of a template's sources: with FROM_INV_LPN_FULL_LOADRATIO (a percent, 0-100) set, keeps only the
        /// sources whose pallet load ratio - available qty / (case qty (pack level 3) x TI x HI (pack level 4)) of the
        /// lot's pack - is below it, as the manual search's 整托比 condition (DynamicInvLpnFullLoadratioExpressionConditionSetting) does.
        /// </summary>
        private List<ReplenishmentRenturnInv> LpnReplenishmentFilter(IWmsWorkContext unity, replenishment_template repTemplate, List<ReplenishmentRenturnInv> invs)
        {
            var ratio = repTemplate?.FROM_INV_LPN_FULL_LOADRATIO;
            // Null or empty input, or a ratio that is missing, at most 0 or above 100, returns the
            // same list unchanged.
            if (invs == null || invs.Count == 0 || ratio == null || ratio <= 0 || ratio > 100)
            {
                return invs;
            }
            var repo = unity.Resolve<CrudRepositoryBase>();
            var lots = invs.Select(n => n.LOT).Where(n => n != null).Distinct().ToList();
            // Each lot maps to one PACK_ID; when lot_attribute holds several rows for a lot, the
            // first one is used.
            var lotPacks = repo.GetByQuery<lot_attribute>(n => lots.Contains(n.LOT)).GroupBy(n => n.LOT).ToDictionary(g => g.Key, g => g.First().PACK_ID);
            var packIds = lotPacks.Values.Distinct().ToList();
            // Level 3 and 4 details for every pack involved are fetched in one query and then
            // matched per row in memory.
            var packs = repo.GetByQuery<pack_detail>(n => packIds.Contains(n.PACK_ID) && (n.PACK_LEVEL == "3" || n.PACK_LEVEL == "4"));
            return invs.Where(inv =>
            {
                // Rows with no lot, an unknown lot, or a pack lacking a positive case quantity, TI
                // or HI are dropped rather than kept.
                if (inv.LOT == null || !lotPacks.TryGetValue(inv.LOT, out var packId)) return false;
                var casePack = packs.FirstOrDefault(p => p.PACK_ID == packId && p.PACK_LEVEL == "3");
                var lpnPack = packs.FirstOrDefault(p => p.PACK_ID == packId && p.PACK_LEVEL == "4");
                if (!(casePack?.PACK_QTY > 0 && lpnPack?.PALLET_TI > 0 && lpnPack?.PALLET_HI > 0)) return false;
                // E.g. case 12, TI 5 and HI 4 give 240 per pallet; 180 available is 0.75, kept
                // under ratio 80 and dropped under 75, since the comparison is strict.
                return inv.AVAILABLE_QTY.GetValueOrDefault() / (casePack.PACK_QTY.Value * lpnPack.PALLET_TI.Value * lpnPack.PALLET_HI.Value) < ratio.Value / 100m;
            }).ToList();
        }
    }
}
