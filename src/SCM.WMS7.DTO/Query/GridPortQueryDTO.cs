/*
 * Describes one grid port: its area, zone, sort order, type, status, linked customer and operation
 * order, active flag and last update.
 */
namespace SCM.WMS7.DTO.Query
{
    public class GridPortQueryDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string GRID_PORT_AREA_ID { get; set; }
        public string GRID_PORT_ID { get; set; }
        public decimal? GRID_PORT_SORT { get; set; }
        /// <summary>
        /// ConvertValue ties this field to IConvertSysCode under the GridPortType code list.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "GridPortType")]
        public string GRID_PORT_TYPE { get; set; }
        public string GRID_PORT_UDF1 { get; set; }
        public string GRID_PORT_ZONE_ID { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string OPERATION_ORDER_ID { get; set; }
        /// <summary>
        /// This uses the same conversion keyed GridPortStatus, and STATUS is a nullable int.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "GridPortStatus")]
        public int? STATUS { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
