/*
 * Two node names, WmsSent and WCSToWMS, each valued as its identifier.
 */
namespace SCM.WMS7.DTO.MyException
{
    public static class CarrierProcessNode
    {
        public const string WmsSent = "WmsSent";
        public const string WCSToWMS = "WCSToWMS";
    }
}
