/*
 * Query row with an external lot, an order status and a nullable production date.
 */
using System;
namespace SCM.WMS7.DTO.CustomsDeclaration.NORVERIA
{
    public class AllocatedDetailQueryDTO
    {
        public string EXTERNAL_LOT { get; set; }
        public string ORDER_STATUS { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
    }
}
