/*
 * Holds two string constants, DAMAGE and OK, each equal to its own name.
 */
namespace SCM.WMS7.DTO.Client
{
    public static class ReceiptDetailSkuProperty
    {
        public const string DAMAGE = "DAMAGE";
        public const string OK = "OK";
    }
}
