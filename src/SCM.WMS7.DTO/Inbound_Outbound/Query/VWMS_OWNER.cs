/*
 * Carries an owner's name and active flag from an owner query.
 */
namespace SCM.WMS7.DTO.Inbound_Outbound.Query
{
    public class VWMS_OWNER
    {
        public string IS_ACTIVE { get; set; }
        public string OWNER_NAME { get; set; }
    }
}
