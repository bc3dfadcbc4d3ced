/*
 * Holds one revision row read by SetSkuRevision, with UDF3 aliased into LOGIC_ORZ_CODE and
 * UPDATED_DATE used to order matching rows.
 */
using System;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    public class SkuRevision
    {
        public string SKU_ID { get; set; }
        public string REVISION_QTY_CONTROL_CODE { get; set; }
        public string REVISION { get; set; }
        public string LOGIC_ORZ_CODE { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
