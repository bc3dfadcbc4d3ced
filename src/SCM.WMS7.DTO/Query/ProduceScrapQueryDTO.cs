/*
 * Query fields for a produce scrap: its id, an adjustment id and a status code.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ProduceScrapQueryDTO
    {
        public string ADJ_ID { get; set; }
        public string PRODUCE_SCRAP_ID { get; set; }
        /// <summary>
        /// An attribute does nothing by itself; code that reads ConvertValue pairs this int with
        /// IConvertSysCode under the key ProduceScrapStatus.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "ProduceScrapStatus")]
        public int PRODUCE_SCRAP_STATUS_SC { get; set; }
    }
}
