namespace SCM.WMS7.DTO.Enum
{
    public enum WaveType
    {
        LargeSales,
        Single,
    }
}
