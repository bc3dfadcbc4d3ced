namespace SCM.WMS7.Service.Common.Convert
{
    public class ToBoolean
    {
    }
}
