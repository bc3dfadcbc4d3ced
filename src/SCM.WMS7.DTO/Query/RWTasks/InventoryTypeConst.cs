/*
 * Holds a single inventory type code whose value matches its name.
 */
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public static class InventoryTypeConst
    {
        public const string CASE_QTY = "CASE_QTY";
    }
}
