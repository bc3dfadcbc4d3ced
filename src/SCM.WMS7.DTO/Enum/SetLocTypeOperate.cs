namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// The operation that sets a SKU's fixed-location data (sent with a location adjustment).
    /// </summary>
    public enum SetLocTypeOperate
    {
        确认上架更新
    }
}
