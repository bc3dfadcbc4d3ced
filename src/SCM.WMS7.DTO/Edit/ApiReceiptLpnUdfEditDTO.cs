/*
 * Targets one receipt line by receipt id and LINE_ID, held here as a string rather than a number,
 * and carries the LPN, location, task status and three RDL_UDF values.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ApiReceiptLpnUdfEditDTO
    {
        public string LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string RDL_UDF10 { get; set; }
        public string RDL_UDF5 { get; set; }
        public string RDL_UDF9 { get; set; }
        public string RECEIPT_ID { get; set; }
        public string TASK_STATUS { get; set; }
    }
}
