/*
 * Edit input keyed by ID, location and lot that carries a package number; INVCOUNT_DATE is a
 * string, not a date.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Dorletix
{
    public class LocLotPackageNumberEditDTO
    {
        public string ID { get; set; }
        public string INVCOUNT_DATE { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string PACKAGE_NUMBER { get; set; }
    }
}
