/*
 * Declares error code constants whose values equal their own names, so each code reads the same as
 * text and as an identifier.
 */
namespace SCM.WMS7.DTO.DTO.Tally
{
    public static class RequestResult
    {
        public const string CASEIDErrorCode = "CASEIDErrorCode";
        public const string CaseTargetStatusErrorCode = "CaseTargetStatusErrorCode";
        public const string TallyOrderShippingOrderQtyErrorCode = "TallyOrderShippingOrderQtyErrorCode";
    }
}
