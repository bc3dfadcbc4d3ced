/*
 * Statistics of one simulated WaveAllocateAndTask run, which
 * WaveAllocateAndTaskSimulateResultRespository reads back. Order, SKU and quantity totals sit at
 * the top, with a pick section and a replenishment section below. Each section splits its figures
 * by type and by area. Areas split further: picks by location usage and replenishment by pack
 * level.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO
{
    public class WaveAllocateAndTaskStatisticalResultDTO
    {
        public int OrderCount { set; get; }
        public int SkuCount { set; get; }
        public decimal AllocatedQty { set; get; }
        public decimal PickedQty { set; get; }
        public decimal ShippedQty { set; get; }
        public decimal StockupQty { set; get; }
        public WavePickStatisticalResultDTO PickStatistical { get; set; }
        public WaveReplenishmentStatisticalResultDTO ReplenishmentStatistical { get; set; }
        /// <summary>
        /// 库位集中数
        /// </summary>
        public int LocConvergeCount { set; get; }
    }

    /// <summary>
    /// Pick totals: the task count with LPN and carton task counts broken out, working time in
    /// whole minutes, and the breakdowns by task type and by area.
    /// </summary>
    public class WavePickStatisticalResultDTO
    {
        public int Count { set; get; }
        public int LPNTaskCount { set; get; }
        public int CartonTaskCount { set; get; }
        public int WorkingMinutes { set; get; }
        public List<WavePickTypeStatisticalDTO> TypeStatisticals { set; get; }
        public List<WavePickAreaStatisticalDTO> AreaStatisticals { set; get; }
    }

    public class WavePickTypeStatisticalDTO
    {
        public string PickTaskType { set; get; }
        public int Count { set; get; }
        public decimal PickedQty { set; get; }
    }

    /// <summary>
    /// Picked quantity of one area, with its own breakdown by location usage.
    /// </summary>
    public class WavePickAreaStatisticalDTO
    {
        public string Area { set; get; }
        public decimal PickedQty { set; get; }
        public List<WavePickAreaLocUsageStatisticalDTO> LocUsages { set; get; }
    }

    public class WavePickAreaLocUsageStatisticalDTO
    {
        public string LocUsage { set; get; }
        public int LocCount { set; get; }
        public decimal PickedQty { set; get; }
    }

    /// <summary>
    /// Replenishment count and working minutes, split by pack level and by area.
    /// </summary>
    public class WaveReplenishmentStatisticalResultDTO
    {
        public int Count { set; get; }
        public List<WaveReplenishmentTypeStatisticalDTO> TypeStatisticals { set; get; }
        public List<WaveReplenishmentAreaStatisticalDTO> AreaStatisticals { set; get; }
        public int WorkingMinutes { set; get; }
    }

    public class WaveReplenishmentTypeStatisticalDTO
    {
        public string PackLevel { set; get; }
        public int Count { set; get; }
    }

    /// <summary>
    /// Holds an area-level replenishment quantity alongside its entries for each pack level.
    /// </summary>
    public class WaveReplenishmentAreaStatisticalDTO
    {
        public string Area { set; get; }
        public List<WaveReplenishmentAreaTypeStatisticalDTO> Types { set; get; }
        public decimal RepQty { set; get; }
    }

    public class WaveReplenishmentAreaTypeStatisticalDTO
    {
        public string PackLevel { set; get; }
        public decimal RepQty { set; get; }
    }
}
