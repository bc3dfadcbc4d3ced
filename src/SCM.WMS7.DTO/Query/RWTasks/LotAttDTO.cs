/*
 * Declares an abstract class with no members, usable only as a base type.
 */
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public abstract class LotAttDTO
    {
    }
}
