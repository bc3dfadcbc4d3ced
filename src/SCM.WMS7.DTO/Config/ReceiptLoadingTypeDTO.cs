/*
 * Carries a receipt id, its external receipt id, a loading type code and an IS_BILLING flag, all
 * strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Config
{
    public class ReceiptLoadingTypeDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string IS_BILLING { get; set; }
        public string LOADING_TYPE_SC { get; set; }
        public string RECEIPT_ID { get; set; }
    }
}
