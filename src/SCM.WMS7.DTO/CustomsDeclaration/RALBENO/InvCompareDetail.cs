/*
 * One comparison row for a SKU, lot, factory and storage location, with nullable inventory and
 * hold quantities on the SAP_ side and the WMS_ side. It also holds a DIFF_INV_QTY that this class
 * does not compute, and a KEY string.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.RALBENO
{
    public class InvCompareDetail
    {
        public decimal? DIFF_INV_QTY { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public string KEY { get; set; }
        public decimal? SAP_HOLD_QTY { get; set; }
        public decimal? SAP_INV_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string UOM_ID { get; set; }
        public decimal? WMS_HOLD_QTY { get; set; }
        public decimal? WMS_INV_QTY { get; set; }
    }
}
