namespace SCM.WMS7.Service.CreateOrder
{
    public static class InvConstant
    {
    }
}
