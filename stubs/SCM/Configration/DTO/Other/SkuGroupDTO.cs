// Stand-in for another system of the suite (SCM.Configration.DTO.Other), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Other
{
    public class SkuGroupDTO
    {
    }
}
