// Stand-in for another system of the suite (SCM.Log.Model.Models), which can't be had: declared from its uses in src/.
namespace SCM.Log.Model.Models
{
    public class pick_detail
    {
    }
}
