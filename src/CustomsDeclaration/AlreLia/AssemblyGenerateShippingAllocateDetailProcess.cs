/*
 * Builds shipping pick detail DTOs for an assembly order from the receipt history of its BOM
 * components. Init must run first to supply the callback that returns receipt histories keyed by
 * SKU and ASSEMBLY_UDF1. GetProcessData finds the order's history list and, for the part-allocated
 * case, keeps only rows marked "OK". For each BOM detail it checks quantities per LOT_ATTR09 and
 * sums received quantity per inventory key. It then passes that map to the allocate builder and
 * collects the builder's rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor.DataBuilder;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Core;
using SCM.WMS7.Service.Common.Cache;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    /// <summary>
    /// 组装拆装-生成出货-出货分配明细流程器
    /// </summary>
    public class AssemblyGenerateShippingAllocateDetailProcess : IGenerateShippingAllocateDetailProcess
    {
        private IAssemblyOrderRelatedData orderRelatedData;

        private IAssemblyAllocateDataBuilder allocatedBuilder;

        /// <summary>
        /// Set only by Init; if Init was not called, GetProcessData invokes a null delegate and
        /// throws NullReferenceException.
        /// </summary>
        private Func<Dictionary<string, List<receipt_detail_history>>> searchReceiptDetailHistprys;

        public AssemblyGenerateShippingAllocateDetailProcess(
            IAssemblyOrderRelatedData orderRelatedData,
            IAssemblyAllocateDataBuilder allocatedBuilder,
            CrudRepositoryBase repo,
            InvFunction invFunction,
            IWmsWorkContext unity)
        {
            this.orderRelatedData = orderRelatedData;
            this.allocatedBuilder = allocatedBuilder;
        }

        public void Init(Func<Dictionary<string, List<receipt_detail_history>>> searchReceiptDetailHistprys)
        {
            this.searchReceiptDetailHistprys = searchReceiptDetailHistprys;
        }
        /// <summary>
        /// 获取处理数据
        /// </summary>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            var list = new List<ShippingPickDetailQueryDTO>();

            var receiptMap = this.searchReceiptDetailHistprys.Invoke();
            var orderAssembly = this.orderRelatedData.GetOrder();
            // The key joins SKU_ID and ASSEMBLY_UDF1 with a dash, e.g. "A100" and "X" give
            // "A100-X"; with no matching entry the result is an empty list, not an error.
            var key = orderAssembly.SKU_ID + "-" + orderAssembly.ASSEMBLY_UDF1;
            if (!receiptMap.ContainsKey(key))
            {
                return list;
            }

            var receiptHistorys = receiptMap[key];

            // In the part-allocated case only histories with SKU_PROPERTY "OK" count, and if none
            // remain nothing is allocated.
            if (IsPartAllocated)
            {
                receiptHistorys = receiptHistorys.Where(w => w.SKU_PROPERTY == "OK").ToList();
                if (receiptHistorys.IsEmpty())
                {
                    return list;
                }
            }

            foreach (var detail in this.orderRelatedData.GetBomDetails())
            {
                // BOM lines with no history rows for their own SKU add nothing to the result.
                var finalReceiptHistorys = receiptHistorys.Where(w => w.SKU_ID == detail.SKU_ID).ToList();
                if (!finalReceiptHistorys.IsEmpty())
                {

                    CheckBomQty(detail, finalReceiptHistorys);


                    // Rows that share one InvKey merge into one entry whose quantity is their
                    // summed RECEIVED_QTY, with null counted as 0; e.g. two rows with the same key
                    // and 3 and 2 received give a single entry of 5.
                    var dicAllocatedInvKey = finalReceiptHistorys.GroupBy(g => new InvKey
                    {
                        CASE_ID = g.CASE_ID,
                        KEY_LOT = g.KEY_LOT,
                        LOC = g.LOC,
                        LOT = g.LOT,
                        LPN_ID = g.LPN_ID,
                    }).ToDictionary(t => t.Key, v => v.Sum(s => s.RECEIVED_QTY.GetValueOrDefault()));

                    var deltas = this.allocatedBuilder.Builder(detail, dicAllocatedInvKey);
                    list.AddRange(deltas);
                }
            }
            return list;


        }

        /// <summary>
        /// Totals received quantity per LOT_ATTR09 value and compares each total to BOM_QTY, with
        /// null counted as 0. E.g. BOM_QTY 4 and a group of 3 + 2 = 5 throws BusinessException,
        /// which aborts all of GetProcessData.
        /// </summary>
        private static void CheckBomQty(assembly_bom_detail detail, List<receipt_detail_history> receiptHistorys)
        {

            foreach (var group in receiptHistorys.GroupBy(g => g.LOT_ATTR09))
            {
                var q = group.Sum(s => s.RECEIVED_QTY.GetValueOrDefault());
                if (q > detail.BOM_QTY.GetValueOrDefault())
                {
                    throw new BusinessException($"{C.R("SKU_ID")}:[{detail.SKU_ID}],{C.R("LOT_ATTR09")}:[{group.Key}],{C.R("组件数据维护有误")},{C.R("RECEIVED_QTY")}:[{q}] {C.R("大于子件明细数量")}:[{detail.BOM_QTY.GetValueOrDefault()}]");
                }
            }
        }

        /// <summary>
        /// True when the order's ASSEMBLY_UDF1 equals the literal "工具包组装"; GetOrder is called again
        /// on each read.
        /// </summary>
        private bool IsPartAllocated => this.orderRelatedData.GetOrder().ASSEMBLY_UDF1 == "工具包组装";
    }
}
