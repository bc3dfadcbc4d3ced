/*
 * Slimmer move line with from and to location, LPN and case, owner, SKU, a lot list, a
 * LotAttributeDTO, quantity and weight and volume totals. All its decimals are non-nullable, so an
 * unset total reads as 0 rather than null.
 */
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class InvMoveDetailsDTO
    {
        public string fromcaseid { get; set; }
        public string fromloc { get; set; }
        public string fromlpnid { get; set; }
        public List<string> lots { get; set; }
        public string ownerid { get; set; }
        public decimal qty { get; set; }
        public string skuid { get; set; }
        public LotAttributeDTO skulot { get; set; }
        public string tocaseid { get; set; }
        public string toloc { get; set; }
        public string tolpnid { get; set; }
        public decimal totalGrossWgt { get; set; }
        public decimal totalNetWgt { get; set; }
        public decimal totalVolume { get; set; }
    }
}
