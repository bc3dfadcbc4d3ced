/*
 * A generic class over T with no members, so it stores nothing.
 */
namespace SCM.WMS7.Repo
{
    public class GetByQuery<T>
    {
    }
}
