/*
 * Declares an empty abstract generic base class with an unconstrained T.
 */
namespace SCM.WMS7.DTO.Common.DBCondition
{
    public abstract class BaseService<T>
    {
    }
}
