/*
 * Holds the string constant INV_OR, whose value is its own name.
 */
namespace SCM.WMS7.DTO.OutBound
{
    public static class SqlGroup
    {
        public const string INV_OR = "INV_OR";
    }
}
