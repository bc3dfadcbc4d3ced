namespace SCM.WMS7.Service.BaseData
{
    /// <summary>Names of the tables the receipt import reads.</summary>
    public static class DtoEnum
    {
        public enum receip
        {
            RECEIPT,
            VENDOR,
        }
    }
}
