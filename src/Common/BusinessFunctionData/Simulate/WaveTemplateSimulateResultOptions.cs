/*
 * A plain settable pair of integer headcounts with no validation, so both default to zero and
 * accept any value.
 */
namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    public class WaveTemplateSimulateResultOptions
    {
        /// <summary>
        /// 拣货工作站人数
        /// </summary>
        public int PickPersonNumber { get; set; }
        /// <summary>
        /// 补货工作站人数
        /// </summary>
        public int ReplenishmentPersonNumber { get; set; }
    }
}
