namespace SCM.WMS7.Service.Mobile2.Creator
{
    public static class StaticStrKey
    {
    }
}
