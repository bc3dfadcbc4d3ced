/*
 * Describes one load order for a warehouse. It has carrier, driver and equipment fields, load
 * mode, a transfer flag, an external order id, VIN_NUMBER, twenty LOAD_UDF text slots and two line
 * lists. LoadPlanDetailList holds plan detail query rows and LoadTransferDetailList holds transfer
 * detail edit rows; both are null until assigned, and nothing here ties them together. IS_TRANSFER
 * is a string, so its meaning rests on the text callers use.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class LoadOrderPlan
    {
        public string CARRIER_ID { get; set; }
        public string DRIVER_NAME { get; set; }
        public string DRIVER_TEL { get; set; }
        public string EQUIPMENT_TYPE_PSC { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string IS_TRANSFER { get; set; }
        public string LOAD_MODE { get; set; }
        public string LOAD_UDF1 { get; set; }
        /// <summary>
        /// LOAD_UDF1 to LOAD_UDF20 are declared in text order, so LOAD_UDF10 through LOAD_UDF19
        /// follow LOAD_UDF1.
        /// </summary>
        public string LOAD_UDF10 { get; set; }
        public string LOAD_UDF11 { get; set; }
        public string LOAD_UDF12 { get; set; }
        public string LOAD_UDF13 { get; set; }
        public string LOAD_UDF14 { get; set; }
        public string LOAD_UDF15 { get; set; }
        public string LOAD_UDF16 { get; set; }
        public string LOAD_UDF17 { get; set; }
        public string LOAD_UDF18 { get; set; }
        public string LOAD_UDF19 { get; set; }
        public string LOAD_UDF2 { get; set; }
        public string LOAD_UDF20 { get; set; }
        public string LOAD_UDF3 { get; set; }
        public string LOAD_UDF4 { get; set; }
        public string LOAD_UDF5 { get; set; }
        public string LOAD_UDF6 { get; set; }
        public string LOAD_UDF7 { get; set; }
        public string LOAD_UDF8 { get; set; }
        public string LOAD_UDF9 { get; set; }
        public List<SCM.WMS7.DTO.Query.LoadPlanDetailQueryDto> LoadPlanDetailList { get; set; }
        public List<LoadTransferDetailEditDTO> LoadTransferDetailList { get; set; }
        public string VIN_NUMBER { get; set; }
        public string WH_ID { get; set; }
    }
}
