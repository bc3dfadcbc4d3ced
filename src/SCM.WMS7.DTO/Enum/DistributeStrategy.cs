namespace SCM.WMS7.DTO.Enum
{
    public enum DistributeStrategy
    {
        ByCustomerRate,
        客户,
        用户组,
    }
}
