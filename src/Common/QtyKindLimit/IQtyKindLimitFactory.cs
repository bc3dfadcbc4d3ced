/*
 * Creates an IQtyKindLimit for a given integer kind quantity.
 */
namespace SCM.WMS7.Service.Common.QtyKindLimit
{
    public interface IQtyKindLimitFactory
    {
        IQtyKindLimit Create(int kindQty);
    }
}
