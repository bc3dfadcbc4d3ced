// Stand-in for another system of the suite (SCM.WebWork.DTO.Edit), which can't be had: declared from its uses in src/.
namespace SCM.WebWork.DTO.Edit
{
    public class QrtzTriggersEditDTO
    {
    }
}
