namespace SCM.WMS7.Model.Models
{
    public class kitting_type_wo_flow
    {
    }
}
