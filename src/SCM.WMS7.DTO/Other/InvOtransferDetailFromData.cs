/*
 * Carries just one field, the OWNER_ID string, null by default.
 */
namespace SCM.WMS7.DTO.Other
{
    public class InvOtransferDetailFromData
    {
        public string OWNER_ID { get; set; }
    }
}
