/*
 * Declares an empty generic class; no member uses T.
 */
namespace SCM.WMS7.DTO.Api.Garbetro
{
    public class PickGroupLocDataDTO<T>
    {
    }
}
