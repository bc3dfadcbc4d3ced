namespace SCM.WMS7.Model.Models
{
    public class shelf_life_addition
    {
    }
}
