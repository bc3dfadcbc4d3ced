/*
 * Declares an interface with no members, so any type can implement it.
 */
namespace SCM.WMS7.DTO.EnumText
{
    public interface IDataSourceProvideFactory
    {
    }
}
