/*
 * Links a SKU_PROPERTY to an arrange id and owner, all kept as strings.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class InvArrangeLotEditDTO
    {
        public string ARRANGE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
    }
}
