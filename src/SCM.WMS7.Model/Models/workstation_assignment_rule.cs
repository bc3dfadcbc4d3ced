namespace SCM.WMS7.Model.Models
{
    public class workstation_assignment_rule
    {
    }
}
