namespace SCM.WMS7.Model.Models
{
    public class v_manufacture_required_plan
    {
    }
}
