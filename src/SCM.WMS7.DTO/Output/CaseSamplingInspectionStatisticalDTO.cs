/*
 * Four integer counters for case sampling inspection: completed and estimated inspections, SKU
 * count and SSCC total, each 0 until set.
 */
namespace SCM.WMS7.DTO.Output
{
    public class CaseSamplingInspectionStatisticalDTO
    {
        public int CompletedInspectionNumber { get; set; }
        public int EstimatedInspectionNumber { get; set; }
        public int SKU_COUNT { get; set; }
        public int SSCCTotal { get; set; }
    }
}
