/*
 * Key fields for comparing inventory: factory, storage location, SKU and external lot.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.RALBENO
{
    public class InvCompare
    {
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public string SKU_ID { get; set; }
        public string STORAGE_LOCATION { get; set; }
    }
}
