namespace SCM.WMS7.Model.Models
{
    public class code_driven_action
    {
    }
}
