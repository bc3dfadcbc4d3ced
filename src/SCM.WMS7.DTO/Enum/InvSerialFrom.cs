/*
 * Two string constants whose text equals their names: RFCollection and Shipping.
 */
namespace SCM.WMS7.DTO.Enum
{
    public static class InvSerialFrom
    {
        public const string RFCollection = "RFCollection";
        public const string Shipping = "Shipping";
    }
}
