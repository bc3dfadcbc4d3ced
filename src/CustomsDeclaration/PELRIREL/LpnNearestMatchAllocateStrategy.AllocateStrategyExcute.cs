/*
 * Reorders the candidate inventory rows for one shipping line without allocating anything. Rows
 * with an LPN are grouped and their available quantities are summed. An LPN whose total equals the
 * requested quantity comes first, the other LPNs follow by ascending total, and rows without an
 * LPN come last. Within each group, rows are sorted by ascending available quantity.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.PELRIREL
{
    /// <summary>
    /// 参见CYTJF LPN+就近匹配策略
    /// </summary>
    public class LpnNearestMatchAllocateStrategy : ICustomizedAllocateStrategy
    {
        /// <summary>
        /// 待分配数量
        /// </summary>
        private decimal waitAllocateQty;

        /// <summary>
        /// 可用LPN的数量集合
        /// </summary>
        private List<vinventory> lpnQtyList;

        /// <summary>
        /// Loaded on every call for the order and line in the options; only its SOD_UDF10 value is
        /// read, as the debug logging switch.
        /// </summary>
        private shipping_detail_udf udf;

        private CrudRepositoryBase crud;

        public LpnNearestMatchAllocateStrategy(IWmsWorkContext unity)
        {
            this.crud = unity.Resolve<CrudRepositoryBase>();
        }

        #region LPN匹配分配策略
        /// <summary>
        /// LPN匹配分配实现
        /// 第一步骤：有LPN的库存按LPN汇总可用量，可用量与待分配数量相等的LPN优先
        /// 第二步骤：其余LPN按汇总可用量升序排列，LPN内库存按可用量升序
        /// 第三步骤：无LPN的库存按可用量升序排在最后
        /// </summary>
        /// <param name="dataList"></param>
        /// <param name="allocateStrategyId"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        List<vinventory> ICustomizedAllocateStrategy.AllocateStrategyExcute(List<vinventory> dataList, string allocateStrategyId, AllocateInvOptions options)
        {
            // Empty or null input is returned as the same reference, unsorted.
            if (dataList == null || !dataList.Any())
            {
                return dataList;
            }
            if (options == null)
            {
                return dataList;
            }
            // Null options skip reordering, but a zero or negative quantity is rejected with a
            // business error.
            if (options.Qty <= 0)
            {
                throw new BusinessException(C.R("待分配数量必须大于0"));
            }
            udf = crud.Get<shipping_detail_udf>(p => p.SHIPPING_ORDER_ID == options.OrderId && p.LINE_ID == options.LineId);
            if (udf?.SOD_UDF10 == "ISDEBUG")
            {
                LogEx.LogInfo(C.R(string.Format("出库单号{0}行号{1},原库存{2}", options.OrderId, options.LineId, dataList.JsonSerializer())));
            }
            // The two filters use opposite conditions, so every input row lands in exactly one
            // list.
            List<vinventory> entireLineIventory = dataList.Where(p => !CommonMethod.CheckIsNull(p.LPN_ID)).ToList();
            List<vinventory> eachLineInventory = dataList.Where(p => CommonMethod.CheckIsNull(p.LPN_ID)).ToList();
            List<vinventory> newVinventoryList = new List<vinventory>();
            //第一步骤：有LPN的库存按LPN汇总，优先取可用量与待分配数量相等的LPN
            if (entireLineIventory != null && entireLineIventory.Any())
            {
                // Builds one summary row per LPN holding only its id and summed quantity; for
                // example, rows of 4 and 6 on LPN A give A=10.
                lpnQtyList = entireLineIventory.GroupBy(p => p.LPN_ID).Select(s => new vinventory
                {
                    LPN_ID = s.Key,//同LPN取其可用和

                    AVAILABLE_QTY = s.Sum(o => o.AVAILABLE_QTY)
                }).ToList();
                waitAllocateQty = options.Qty;
                // Only the first exact match, in order of first appearance, is moved to the front;
                // any other LPN with the same total is sorted with the rest.
                var moreAllocateInv = lpnQtyList.Where(p => p.AVAILABLE_QTY == waitAllocateQty).FirstOrDefault();
                if (moreAllocateInv != null)
                {
                    newVinventoryList.AddRange(entireLineIventory.Where(p => moreAllocateInv.LPN_ID == p.LPN_ID).OrderBy(o => o.AVAILABLE_QTY).ToList());
                    // Removing the matched LPN stops step two from adding its rows a second time.
                    lpnQtyList.RemoveAll(p => moreAllocateInv.LPN_ID == p.LPN_ID);
                    waitAllocateQty = 0;
                }

                //第二步骤：其余LPN按照库存可用量升序的方式 形成一个LPN集合
                if (lpnQtyList != null && lpnQtyList.Any())
                {
                    // With quantity 10 and totals A=10, B=5, C=8, the order is A, B, C; loose rows
                    // of 3 and 1 then follow as 1, 3.
                    var lpnList = lpnQtyList.OrderBy(p => p.AVAILABLE_QTY).Select(p => p.LPN_ID).Distinct().ToList();
                    foreach (var lpnId in lpnList)
                    {
                        newVinventoryList.AddRange(entireLineIventory.Where(p => p.LPN_ID == lpnId).OrderBy(o => o.AVAILABLE_QTY).ToList());
                    }
                }
            }
            //第三步骤：无LPN的库存
            if (eachLineInventory != null && eachLineInventory.Any())
            {
                //按照库存可用量升序的方式查询优先级库存
                newVinventoryList.AddRange(eachLineInventory.OrderBy(p => p.AVAILABLE_QTY).ToList());
            }

            if (udf?.SOD_UDF10 == "ISDEBUG")
            {
                LogEx.LogInfo(C.R(string.Format("出库单号{0}行号{1},新排序库存{2}", options.OrderId, options.LineId, newVinventoryList.JsonSerializer())));
            }
            return newVinventoryList;
        }

        #endregion
    }
}
