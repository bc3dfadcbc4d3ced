/*
 * Carries three text values: a GUID, an owner id and a query type.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LpnewSerialEditDTO
    {
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public string QUERY_TYPE { get; set; }
    }
}
