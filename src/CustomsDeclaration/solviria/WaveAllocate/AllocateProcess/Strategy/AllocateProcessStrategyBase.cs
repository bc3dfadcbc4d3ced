/*
 * Shared state and helpers for allocation strategies. A subclass's Calculator calls Reset first.
 * For each piece of stock it gives to a line, it calls AddAllocateResult, which records the row,
 * the amount and the location's area. It calls AddCompletedResult to track lines that are fully
 * served. IsCalculatorResultComplete compares that count with a list of lines to decide when to
 * stop early.
 */
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateInvLimit;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Setting.AllocateRule;

using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Strategy
{
    public abstract class AllocateProcessStrategyBase : IAllocateProcessStrategy
    {
        protected IAllocateInvLimit invLimit;
        protected CacheLocationData locationData;
        /// <summary>
        /// Holds the lines whose WAIT_DISTRIBUTE_QTY has reached 0 in the current run; it is null
        /// until Reset is called.
        /// </summary>
        protected HashSet<WaveOrderDistributeInfo> results;
        public abstract Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> Calculator(ProductDateInvData rangeData, List<WaveOrderDistributeInfo> data);

        protected AllocateProcessStrategyBase(CacheLocationData locationData)
        {
            this.locationData = locationData;
        }

        public virtual void SetInvLimit(IAllocateInvLimit invLimit)
        {
            this.invLimit = invLimit;
        }

        protected void Reset()
        {
            results = new HashSet<WaveOrderDistributeInfo>();
        }

        protected void AddCompletedResult(WaveOrderDistributeInfo d)
        {
            // Only fully served lines are added, and the set ignores a line added twice.
            if (d.WAIT_DISTRIBUTE_QTY == default(decimal))
            {
                results.Add(d);
            }
        }

        protected bool IsCalculatorResultComplete(List<WaveOrderDistributeInfo> data)
        {
            // Counts are compared, not membership: if three lines are passed, any three completed
            // lines give true.
            return data.Count == results.Count;
        }

        protected void AddAllocateResult(Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> currResult, Model.Models.vinventory inv, WaveOrderDistributeInfo d, decimal qty)
        {
            // Each order line gets one result, created on its first allocation; later pieces are
            // appended to its Results.
            if (!currResult.ContainsKey(d))
            {
                currResult.Add(d,
                    new AllocateProcessResult
                    {
                        WaveOrderDistributeInfo = d,
                        Results = new List<AllocateInvData>()
                    });
            }
            // GetArea takes no argument, so it is called after Register(inv.LOC) for this row; the
            // area id goes into UDF1.
            locationData.Register(inv.LOC);
            var area = locationData.GetArea().AREA_ID;
            currResult[d].Results.Add(
                new AllocateInvData
                {
                    Inv = inv,
                    AllocatedQty = qty,
                    UDF = new DTO.Api.UDFSettingDTO
                    {
                        UDF1 = area,
                    }
                });
        }
    }
}
