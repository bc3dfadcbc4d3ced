/*
 * Defines two fixed text tags, FromManual and FromSystem, whose values equal their names. The
 * class is static, so it cannot be instantiated.
 */
namespace SCM.WMS7.DTO.Edit
{
    public static class OrderFrom
    {
        public const string FromManual = "FromManual";
        public const string FromSystem = "FromSystem";
    }
}
