namespace SCM.WMS7.Model.Models
{
    public class batch_edit_model
    {
    }
}
