/*
 * Holds a barcode with owner, order type, a list of order ids and two LPN ids; OrderIds is null
 * until set.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ConvertBarcodeToSkuIdParam
    {
        public string Barcode { get; set; }
        public string LpnId { get; set; }
        public List<string> OrderIds { get; set; }
        public string OrderType { get; set; }
        public string OwnerId { get; set; }
        public string ToLpnId { get; set; }
    }
}
