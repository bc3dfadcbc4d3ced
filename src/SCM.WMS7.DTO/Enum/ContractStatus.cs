namespace SCM.WMS7.DTO.Enum
{
    public enum ContractStatus
    {
        Active,
        Open,
        Active2,
    }
}
