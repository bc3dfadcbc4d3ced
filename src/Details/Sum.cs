namespace SCM.WMS7.Service.Details
{
    public class Sum
    {
    }
}
