namespace SCM.WMS7.Service.Common.Convert
{
    public class FromBase64String
    {
    }
}
