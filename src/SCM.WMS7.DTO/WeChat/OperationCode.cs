/*
 * Holds two operation codes as constants equal to their names.
 */
namespace SCM.WMS7.DTO.WeChat
{
    public static class OperationCode
    {
        public const string Pick = "Pick";
        public const string ShippingContainerCreate = "ShippingContainerCreate";
    }
}
