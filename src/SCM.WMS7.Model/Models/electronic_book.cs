namespace SCM.WMS7.Model.Models
{
    public class electronic_book
    {
    }
}
