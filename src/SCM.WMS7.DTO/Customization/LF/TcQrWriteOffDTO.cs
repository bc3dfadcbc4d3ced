/*
 * Carries one write-off request keyed by owner, SKU, serial and order; isAnnulment stays false
 * when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.LF
{
    public class TcQrWriteOffDTO
    {
        public bool isAnnulment { get; set; }
        public string ownerId { get; set; }
        public string serialNo { get; set; }
        public string serialType { get; set; }
        public string skuId { get; set; }
        public string vasOrderId { get; set; }
    }
}
