/*
 * Declares an empty result class that carries no fields.
 */
namespace SCM.WMS7.DTO.Customization.Brirario
{
    public class PutawayDetailsQueryResult
    {
    }
}
