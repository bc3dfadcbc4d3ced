namespace SCM.WMS7.Service.Mivirio
{
    public enum MivirioUtil
    {
        HighLpnHight,
        MiddleLpnHight,
        ShortLpnHight,
    }
}
