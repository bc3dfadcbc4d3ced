/*
 * IsAvailable returns a bool for a single string value.
 */
namespace SCM.WMS7.Service.Common.DataConstraint
{
    public interface IDataConstraint
    {
        bool IsAvailable(string data);
    }
}
