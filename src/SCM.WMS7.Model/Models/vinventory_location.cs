namespace SCM.WMS7.Model.Models
{
    public struct vinventory_location
    {
    }
}
