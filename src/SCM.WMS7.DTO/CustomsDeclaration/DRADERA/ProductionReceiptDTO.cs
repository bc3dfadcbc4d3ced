using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.DRADERA
{
    public class ProductionReceiptDTO : ImportBaseDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string R_REMARK { get; set; }
        public string R_UDF1 { get; set; }
    }
}
