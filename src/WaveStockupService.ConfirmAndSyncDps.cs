/*
 * Reads merged stockup rows for a set of pallets, marks a wave's open stockup lines as stocked up,
 * and flags a wave's picked lines as assigned. Reads go through _repo, while writes change the
 * loaded rows and are then saved by _unitofWork.Commit(true). GetSockupDMergeList groups stockup
 * detail rows by order and line, joins them to location and level-3 pack rows, and returns one
 * sorted page. ConfirmCompleted and WaveSyncDps both start from the wave_detail rows of a wave to
 * find its shipping order ids. WaveSyncDps handles each wave id on its own and adds one SyncResult
 * for it.
 */
using SCM.Contract.WMS7.IService.WaveStockup;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using System.Linq;
using System;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Condition;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        #region 获取数据
        public List<VStockupDetailMergeQueryDTO> GetSockupDMergeList(SearchParameters seachParameters)
        {
            // The pallet ids come from the query item whose Field is TO_LPN_ID, with its Value
            // read through an as string[] cast.
            string[] toLpnIds = seachParameters.QueryModel.Items.Find(x => x.Field == "TO_LPN_ID").Value as string[];
            //构建集合
            var spd = _repo.GetByQuery<shipping_stockup_detail>(x => toLpnIds.Contains(x.TO_LPN_ID), true);
            //构建集合
            var loc = spd.Select(x => x.LOC).ToList();
            // Location rows are loaded by the LOC of every stockup row, so each group's location
            // can be joined below.
            var locs = _repo.GetByIDs<location>(x => x.LOC, loc);

            var packIds = spd.Select(x => x.PACK_ID);
            // Only pack rows at PACK_LEVEL "3" are kept, which gives each group its PACK_QTY.
            var pack = _repo.GetByQuery<pack_detail>(x => packIds.Contains(x.PACK_ID) && x.PACK_LEVEL == "3", true);
            // Rows sharing an order and line become one result, with location, pallet, SKU and
            // pack taken from the group's first row. Both joins are inner, so a group with no
            // matching location or level-3 pack row is dropped. For example, three rows for one
            // order line with STOCKUP_QTY 2, 3 and 5 give one result with STOCKUP_QTY 10 and
            // TO_STOCKUP_QTY 10.
            var result = spd.GroupBy(s => new { s.SHIPPING_ORDER_ID, s.LINE_ID }) // 第一个按Key的ID分组
                .Join(locs, // Enumerable1的 GroupBy 关联到 Enumerable2的 key1相同的
                    sg => sg.First().LOC, // sg是GroupBy处理过的Enumerable, Key1
                    l => l.LOC,
                    (sg, l) => new { sg, l })
                .Join(pack, // 继续关联 Key2相同的
                    a => a.sg.First().PACK_ID, // sg是GroupBy处理过的Enumerable, Key2
                    p => p.PACK_ID,
                    (a, p) => new VStockupDetailMergeQueryDTO() // 最终通过分组后,三个对象取的结果 构建新对象
                    {
                        GUID = Guid.NewGuid().ToString(),
                        SHIPPING_ORDER_ID = a.sg.Key.SHIPPING_ORDER_ID,                        //出库订单号
                        LINE_ID = a.sg.Key.LINE_ID,                                            //订单行编号
                        TO_LPN_ID = a.sg.First().TO_LPN_ID,                                    //理货商品条码,托盘条码
                        PK_LOGICAL_LOC = a.l.PK_LOGICAL_LOC,                                //逻辑库位主键
                        LOC = a.l.LOC,                                                      //库位ID
                        SKU_ID = a.sg.First().SKU_ID,                                          //商品ID
                        SKU_NAME = a.sg.First().SKU_NAME,                                      //商品名称
                        STOCKUP_QTY = a.sg.Sum(x => x.STOCKUP_QTY),                       //计划理货数量
                        TO_STOCKUP_QTY = a.sg.Sum(x => x.STOCKUP_QTY),                    //TO已理货数量
                        PACK_ID = p.PACK_ID,
                        PACK_QTY = p.PACK_QTY
                    }).OrderBy(x => x.PK_LOGICAL_LOC);    //库位升序
            // The total counts the whole joined and sorted sequence before paging, and each
            // enumeration runs the grouping and joins again.
            seachParameters.PageInfo.TotalCount = result.Count();
            // CurrentPage starts at 1, so page 2 with PageSize 20 skips 20 rows and takes the next
            // 20.
            return result.Skip((seachParameters.PageInfo.CurrentPage - 1) * seachParameters.PageInfo.PageSize).Take(seachParameters.PageInfo.PageSize).ToList();
        }

        #endregion
        #region 确认理货完成
        /// <summary>
        /// Stockup detail rows of the wave's orders move from New or PartStockup to Stockup. A
        /// non-empty toLpnId limits the change to that one pallet.
        /// </summary>
        public void ConfirmCompleted(string waveId, string toLpnId)
        {
            var waveDetails = _repo.GetByQuery<wave_detail>(s => s.WAVE_ID == waveId, true);
            // A wave with no detail rows returns early, and nothing is committed.
            if (waveDetails.Count == 0)
            {
                return;
            }
            //出库订单
            var orderids = waveDetails.Select(s => s.SHIPPING_ORDER_ID).ToList();
            var nonCompletedStatus = new int[]
            {OrderStockupStatus.New,OrderStockupStatus.PartStockup};
            //查询理货详情
            var sqlExp = new DefaultLambdaExpression<shipping_stockup_detail>(s => orderids.Contains(s.SHIPPING_ORDER_ID) && nonCompletedStatus.Contains(s.STOCKUP_STATUS_SC));
            if (!string.IsNullOrEmpty(toLpnId))
            {
                // The pallet condition is only added when toLpnId has text, so null or empty
                // confirms every pallet of the wave's orders.
                sqlExp.Append(n => n.TO_LPN_ID == toLpnId);
            }

            var stockupDetails = _repo.GetByQuery(sqlExp.GetExpression(), true);
            if (stockupDetails.Count == 0)
            {
                return;
            }
            // The status is set on the loaded rows in place, with no Update call, and the commit
            // that follows saves it.
            foreach (var detail in stockupDetails)
            {
                detail.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;//更新理货状态
            }
            _unitofWork.Commit(true);//单据状态已理货                 
        }
        #endregion
        #region 波次领用
        /// <summary>
        /// 波次领用
        /// </summary>
        /// <param name="Waveids"></param>
        public List<SyncResult> WaveSyncDps(List<string> Waveids)
        {
            List<SyncResult> scont = new List<SyncResult>();
            // Each wave commits on its own, so waves already processed keep their changes if a
            // later wave fails.
            foreach (var waveid in Waveids)
            {
                try
                {
                    //查询波次下订单
                    var lstwavedetial = _repo.GetByQuery<wave_detail>(s => s.WAVE_ID == waveid, (true));
                    var lstorderids = lstwavedetial.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList(); //出库订单ids
                                                                                                           //查询订单下未领用的订单拣货是否生成
                    var lstPickDetails = _repo.GetByQuery<shipping_pick_detail>(p => lstorderids.Contains(p.SHIPPING_ORDER_ID) && p.ORDER_STATUS_SC == 25 && p.IS_ASSIGN == "N", true);

                    // Only pick lines with ORDER_STATUS_SC 25 and IS_ASSIGN "N" qualify. A wave
                    // without any gets an "N" result with message Outbound_000537, and its rows
                    // are left unchanged.
                    if (lstPickDetails == null || lstPickDetails.Count <= 0)//订单未拣选完成也不能创建dps单据
                    {
                        scont.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = waveid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("Outbound_000537")
                        });
                        continue;
                    }
                    // Every qualifying pick line is set to "Y" and passed to Update. A single
                    // commit for the wave follows the loop.
                    foreach (var item in lstPickDetails)
                    {
                        item.IS_ASSIGN = "Y";
                        _repo.Update(item);
                    }
                    _unitofWork.Commit(true);
                    scont.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = waveid,
                        DATA_LINE_ID = "",
                        IS_OK = "Y",
                        ERROR_MSG = C.R("Outbound_000538")
                    });
                }
                catch (Exception e)
                {
                    // A failed wave's result holds the Outbound_000512 text followed by the
                    // exception message, with DATA_ID left empty, unlike the other results.
                    scont.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = "",
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("Outbound_000512") + ":" + e.Message
                    });
                }
            }
            // The list holds one entry per wave id, in the order the ids were given.
            return scont;
        }
        #endregion
    }
}
