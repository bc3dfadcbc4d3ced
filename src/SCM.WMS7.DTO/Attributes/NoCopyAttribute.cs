/*
 * Marker attribute with no members, so only its presence on a target carries meaning.
 */
namespace SCM.WMS7.DTO.Attributes
{
    public class NoCopyAttribute : System.Attribute
    {
    }
}
