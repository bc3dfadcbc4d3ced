namespace SCM.WMS7.Model.Enums
{
    public enum StorageOrderStatus
    {
    }
}
