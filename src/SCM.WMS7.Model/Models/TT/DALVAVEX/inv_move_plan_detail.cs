namespace SCM.WMS7.Model.Models.TT.DALVAVEX
{
    public class inv_move_plan_detail
    {
    }
}
