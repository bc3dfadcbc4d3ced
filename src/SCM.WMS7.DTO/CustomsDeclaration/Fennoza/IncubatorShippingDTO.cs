/*
 * Empty class; an instance carries no data of its own.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Fennoza
{
    public class IncubatorShippingDTO
    {
    }
}
