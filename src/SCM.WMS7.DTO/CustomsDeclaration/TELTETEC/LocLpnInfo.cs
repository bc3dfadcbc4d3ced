/*
 * Pairs a location with a pallet position, both strings.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.TELTETEC
{
    public class LocLpnInfo
    {
        public string LOC { get; set; }
        public string PALLET_POSITION { get; set; }
    }
}
