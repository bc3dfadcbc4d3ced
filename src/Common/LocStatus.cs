namespace SCM.WMS7.Service.Common
{
    public enum LocStatus
    {
        OK,
    }
}
