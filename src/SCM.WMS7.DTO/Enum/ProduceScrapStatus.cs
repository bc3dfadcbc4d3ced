namespace SCM.WMS7.DTO.Enum
{
    public enum ProduceScrapStatus
    {
        New,
        Verify,
        Confirm,
    }
}
