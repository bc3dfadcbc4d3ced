namespace SCM.WMS7.Model.Enums
{
    public class ResponseStatus
    {
    }
}
