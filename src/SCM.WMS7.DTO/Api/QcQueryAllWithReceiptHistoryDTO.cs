using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class QcQueryAllWithReceiptHistoryDTO
    {
        public List<billing_payable_detail> Details { get; set; }
        public string Historys { get; set; }
        public ShippingOrderEditDTO Order { get; set; }
        public receipt Receipt { get; set; }
        public string ReceiptHistorys { get; set; }
    }
}
