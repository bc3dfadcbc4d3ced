/*
 * Describes a location: its code, a nullable weight, an int LPN count and a list of CornersInfoDTO
 * that stays null until assigned.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.TELTETEC
{
    public class LocInfoDTO
    {
        public List<CornersInfoDTO> CORNERS { get; set; }
        public string LOC { get; set; }
        public decimal? LOC_WEIGHT { get; set; }
        public int LPN_COUNT { get; set; }
    }
}
