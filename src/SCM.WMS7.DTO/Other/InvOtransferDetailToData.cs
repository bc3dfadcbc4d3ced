/*
 * Carries just TO_OWNER_ID, the counterpart of the from-side OWNER_ID.
 */
namespace SCM.WMS7.DTO.Other
{
    public class InvOtransferDetailToData
    {
        public string TO_OWNER_ID { get; set; }
    }
}
