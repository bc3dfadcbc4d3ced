/*
 * Reports whether a single string value is available under this constraint.
 */
namespace SCM.WMS7.Service.Common.DataConstraint
{
    public interface IDataConstraint
    {
        bool IsAvailable(string data);
    }
}
