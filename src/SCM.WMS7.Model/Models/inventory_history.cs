namespace SCM.WMS7.Model.Models
{
    public class inventory_history
    {
    }
}
