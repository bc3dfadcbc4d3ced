/*
 * Carries an external receipt id and a loading type code as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReceiptToVirtualReturnDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string LOADING_TYPE_SC { get; set; }
    }
}
