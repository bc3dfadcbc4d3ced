/*
 * Declares an empty class with no members in this namespace.
 */
namespace SCM.WMS7.DTO.Configration
{
    public class WavesDTO
    {
    }
}
