namespace SCM.WMS7.Model.Models
{
    public class multipoint_carry_rule
    {
    }
}
