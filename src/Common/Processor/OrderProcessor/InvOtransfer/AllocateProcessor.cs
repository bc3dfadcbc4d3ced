/*
 * Allocates inventory for the lines of an outbound transfer order and can reverse that allocation.
 * For allocation, SetProcessData supplies the lines, Processor hands each line in turn to the
 * line-level allocator and collects its pick rows per line, and ProcessFlow stamps the start and
 * end of the allocated step. For cancellation, SetCancelProcessData regroups existing pick rows by
 * line and reloads those lines, then CancelProcessor has the line-level allocator cancel each
 * line's picks. Quantities already taken for a SKU are tracked so that later lines of the same SKU
 * do not reuse them.
 */
using Quantum;
using Quantum.Infrastructure;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.History;
using SCM.WMS7.Service.IRepository;
using System;
using System.Collections.Generic;
using System.Linq;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.InvOtransfer
{
    public class AllocateProcessor : InvOtransferFlowAbstratorProcessor
    {
        DetailProcessor.InvOtransfer.AllocateProcessor detailProcessor;

        #region 属性 

        /// <summary>
        /// Pick rows produced, or to be cancelled, per order line; keys are the line objects
        /// themselves, so lookups rely on the same instances held in details.
        /// </summary>
        private Dictionary<inv_otransfer_detail, List<inv_otransfer_opick_detail>> processData;
        private List<inv_otransfer_detail> details;
        private List<inv_otransfer_detail> ProcessDetails => details;

        /// <summary>
        /// Per SKU, a map from inventory key (lot, location, LPN, case) to the quantity that
        /// earlier lines in this run already allocated; created lazily on first access and not
        /// cleared by Reset.
        /// </summary>
        private Dictionary<string, Dictionary<string, decimal>> skuAllocatedInvs;
        private Dictionary<string, Dictionary<string, decimal>> SkuAllocatedInvs
        {
            get
            {
                if (skuAllocatedInvs == null)
                {
                    skuAllocatedInvs = new Dictionary<string, Dictionary<string, decimal>>();
                }
                return skuAllocatedInvs;
            }
        }
        public AllocateProcessor()
        {
        }

        public AllocateProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            // The line allocation that this order processor hands each line to.
            detailProcessor = new DetailProcessor.InvOtransfer.AllocateProcessor(unity);
        }

        /// <summary>
        /// Ties this processor to the allocated status of the transfer order.
        /// </summary>
        public override int Step => (int)InvOtransferStatus.Allocated;
        public string Description => R("分配");
        #endregion

        /// <summary>
        /// Call before Processor: it fixes the lines to allocate and starts the empty result map
        /// that Processor fills.
        /// </summary>
        public void SetProcessData(List<inv_otransfer_detail> processData)
        {
            details = processData;
            this.processData = new Dictionary<inv_otransfer_detail, List<inv_otransfer_opick_detail>>();
        }

        /// <summary>
        /// Flattens the per-line pick lists into one list, used for the quantity total and for
        /// attaching picks to the order.
        /// </summary>
        public List<inv_otransfer_opick_detail> Data => processData.SelectMany(n => n.Value).ToList();

        protected override void Reset()
        {
            base.Reset();
        }

        protected void ClearProcessData()
        {
            processData = null;
        }

        public void SetCancelProcessData(List<inv_otransfer_opick_detail> processCancelData)
        {
            processData = GenerateCancelProcessData(processCancelData);
        }

        public Dictionary<inv_otransfer_detail, List<inv_otransfer_opick_detail>> ProcessData => processData;

        #region 取消分配生成设置processData

        private List<inv_otransfer_detail> GetDetails(ICollection<decimal> lineIds)
        {
            return repo.GetByQueryAsync<inv_otransfer_detail>(n => n.OTRANSFER_ID == RelatedData.OrderId && lineIds.Contains(n.LINE_ID), true).Result;
        }


        private Dictionary<inv_otransfer_detail, List<inv_otransfer_opick_detail>> GenerateCancelProcessData(List<inv_otransfer_opick_detail> processCancelHistoryData)
        {
            var processData = new Dictionary<inv_otransfer_detail, List<inv_otransfer_opick_detail>>();

            if (processCancelHistoryData != null && processCancelHistoryData.Count > 0)
            {
                var data = processCancelHistoryData.OrderBy(o => o.LINE_ID).GroupBy(n => n.LINE_ID);//看看已经分配的有那几条明细
                var lineIds = data.Select(n => n.Key).ToList();

                // Replaces any lines set earlier, so CancelProcessor walks exactly the lines
                // loaded here.
                details = GetDetails(lineIds);

                foreach (var groupByInvWavePickDetailLineIdToDatas in data)   //按明细分组
                {
                    var detail = details.FirstOrDefault(n => n.LINE_ID == groupByInvWavePickDetailLineIdToDatas.Key);
                    if (detail != null)
                    {
                        processData.Add(detail, groupByInvWavePickDetailLineIdToDatas.ToList());
                    }
                }
            }

            return processData;
        }
        #endregion

        protected override void Processor()
        {
            detailProcessor.SetOptions(options);
            detailProcessor.SetRelatedData(RelatedData);
            ProcessDetails.ForEach(f =>
            {
                detailProcessor.SetProcessData(f, true, inventoryExecuteType);
                // Hands over what earlier lines of the same SKU already took, so the line
                // allocator does not allocate that stock twice.
                if (SkuAllocatedInvs != null && SkuAllocatedInvs.ContainsKey(f.SKU_ID))
                {
                    detailProcessor.SetInvKeyQtyDatas(SkuAllocatedInvs[f.SKU_ID]);
                }
                detailProcessor.Exceute();

                //将Sku分配的库存信息进行记录，一个sku有多行明细，后面分配的不能使用前面已经分配过的库存
                if (detailProcessor.PickDetails != null && detailProcessor.PickDetails.Any())
                {
                    RecordAlreadyAllocateInvs(f.SKU_ID, detailProcessor.PickDetails);
                }
                // The same line object may already have an entry, in which case its new picks are
                // appended.
                if (!processData.ContainsKey(f))
                {
                    processData.Add(f, detailProcessor.PickDetails);
                }
                else
                {
                    processData[f].AddRange(detailProcessor.PickDetails);
                }
            });

            // A null sum counts as zero; the total accumulates across runs rather than being
            // replaced.
            totalQty += Data.Sum(s => s.OTRANSFER_QTY) ?? 0;
            RelatedData.AttachPicks(Data);
        }

        protected override void ProcessFlow()
        {
            // First throws if no process record exists for the allocated step.
            var status = AllProcesses.First(n => n.STATUS == Step);

            if (status.EXECUTE_B_DATE == null)
            {
                status.EXECUTE_B_DATE = DateTime.Now;
            }
            var details = RelatedData.GetDetails();
            var nOrderQty = details.Sum(n => n.OTRANSFER_QTY);
            var allocatedQty = details.Sum(n => n.OTRANSFER_ALLOCATED_QTY + n.OTRANSFER_CONFIRM_QTY);
            // The step counts as finished only when ordered equals allocated plus confirmed over
            // all lines: ordered 10, allocated 6, confirmed 4 sets the end date, while allocated 6
            // alone does not. Both dates are set once and kept on later runs.
            if (nOrderQty == allocatedQty)
            {
                if (status.EXECUTE_E_DATE == null)
                {
                    status.EXECUTE_E_DATE = DateTime.Now;
                }
            }
            status.EXECUTE_BY = loginUser.UserID;
            CommonMethod.AutoFillModelData(status, unity, true, true);
        }


        /// <summary>
        /// Expects SetCancelProcessData to have run, since each line's picks are read from
        /// processData by the line object.
        /// </summary>
        protected override void CancelProcessor()
        {
            IsForward = true;
            detailProcessor.SetRelatedData(RelatedData);
            ProcessDetails.ForEach(f =>
            {
                detailProcessor.SetProcessData(f, true, inventoryExecuteType);
                detailProcessor.SetPicks(processData[f]);
                detailProcessor.Cancel();

            });

            totalQty += Data.Sum(s => s.OTRANSFER_QTY) ?? 0;
        }

        #region 已分配库存数据

        //将已经分配的库存生成唯一值，唯一值对应已分配的数量 -- 同一个sku，会有多个orderdetail，每个detail分配过程中，需要考虑其他detail已经分配的库存，避免重复分配
        private void RecordAlreadyAllocateInvs(string skuId, List<inv_otransfer_opick_detail> pickDetails)
        {
            if (!SkuAllocatedInvs.ContainsKey(skuId))
            {
                SkuAllocatedInvs.Add(skuId, new Dictionary<string, decimal>());
            }
            var invs = SkuAllocatedInvs[skuId];
            // Picks are grouped by the key built from lot, location, LPN and case; two picks of 3
            // and 2 on the same key add 5 to that key, on top of any amount already recorded.
            foreach (var pickDetailByUniqueKey in pickDetails.GroupBy(n => CommonMethod.GenerateUniqueKey(n.LOT, n.LOC, n.LPN_ID, n.CASE_ID)))
            {
                if (!invs.ContainsKey(pickDetailByUniqueKey.Key))
                {
                    invs.Add(pickDetailByUniqueKey.Key, decimal.Zero);
                }
                invs[pickDetailByUniqueKey.Key] += pickDetailByUniqueKey.Sum(n => n.OTRANSFER_QTY) ?? 0;
            }
        }
        #endregion
    }
}
