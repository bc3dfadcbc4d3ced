/*
 * Holds a single strategy name, Sku, as a constant.
 */
namespace SCM.WMS7.DTO.Views
{
    public static class QcStrategy
    {
        public const string Sku = "Sku";
    }
}
