namespace SCM.WMS7.Model.Models
{
    public class rf_editor_defaults
    {
    }
}
