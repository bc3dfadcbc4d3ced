namespace SCM.WMS7.Service.SysSetting
{
    public static class ReceiveWarehouseConfig
    {
    }
}
