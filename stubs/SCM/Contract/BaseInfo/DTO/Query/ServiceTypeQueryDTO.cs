// Stand-in for another system of the suite (SCM.Contract.BaseInfo.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Contract.BaseInfo.DTO.Query
{
    public class ServiceTypeQueryDTO
    {
    }
}
