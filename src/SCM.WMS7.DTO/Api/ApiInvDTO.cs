/*
 * Move request: a quantity of one owner's SKU to move onto a target LPN.
 */
namespace SCM.WMS7.DTO.Api
{
    public class ApiInvDTO
    {
        public decimal MOVE_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string TO_LPN { get; set; }
    }
}
