/*
 * A generic class over T that declares no members and holds no data.
 */
namespace SCM.WMS7.Repo
{
    public class GetByID<T>
    {
    }
}
