/*
 * Declares no members, so implementing it adds no obligations to a class.
 */
namespace SCM.WMS7.DTO.Query
{
    public interface IKPIResultQueryDTO
    {
    }
}
