/*
 * Declares an empty class with no members.
 */
namespace SCM.WMS7.DTO.Customization.Sony
{
    public class SonyPickDataQuery
    {
    }
}
