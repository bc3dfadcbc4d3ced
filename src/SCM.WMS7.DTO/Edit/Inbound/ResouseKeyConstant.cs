/*
 * Holds one string constant whose value is exactly its own name.
 */
namespace SCM.WMS7.DTO.Edit.Inbound
{
    public static class ResouseKeyConstant
    {
        public const string BaseInfoService_000066 = "BaseInfoService_000066";
    }
}
