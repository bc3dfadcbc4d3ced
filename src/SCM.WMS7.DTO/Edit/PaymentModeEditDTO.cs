using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PaymentModeEditDTO
    {
        public string PAYMENT_MODE_ID { get; set; }
    }
}
