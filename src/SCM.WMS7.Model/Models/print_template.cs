namespace SCM.WMS7.Model.Models
{
    public struct print_template
    {
    }
}
