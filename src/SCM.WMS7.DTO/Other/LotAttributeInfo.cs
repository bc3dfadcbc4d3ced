/*
 * Wraps a lot edit DTO with two flags, NoUsedLot and OnlyPartLot, both false by default.
 */
using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.Other
{
    public class LotAttributeInfo
    {
        public LotAttributeEditDTO Lot { get; set; }
        public bool NoUsedLot { get; set; }
        public bool OnlyPartLot { get; set; }
    }
}
