namespace SCM.WMS7.Service.Common.Inv
{
    public class InvCountServiceNew
    {
    }
}
