/*
 * A generic class over T that declares no members or state.
 */
namespace SCM.WMS7.Repo
{
    public class GetQueryableByQuery<T>
    {
    }
}
