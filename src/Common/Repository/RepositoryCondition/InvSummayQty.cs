/*
 * Holds an inventory quantity total and an available quantity that may be null.
 */
namespace SCM.WMS7.Service.Common.Repository.RepositoryCondition
{
    public class InvSummayQty
    {
        public decimal INV_QTY { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
    }
}
