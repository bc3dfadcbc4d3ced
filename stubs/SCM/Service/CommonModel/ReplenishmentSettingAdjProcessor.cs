// Stand-in for another system of the suite (SCM.Service.CommonModel), which can't be had: declared from its uses in src/.
namespace SCM.Service.CommonModel
{
    public class ReplenishmentSettingAdjProcessor
    {
    }
}
