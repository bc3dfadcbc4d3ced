/*
 * Names an owner's SKU with a source LOC and a target TO_LOC and TO_LPN_ID, all held as strings.
 */
namespace SCM.WMS7.DTO.Api.SolnoRen
{
    public class ApiLpnResetTaskDTO
    {
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
    }
}
