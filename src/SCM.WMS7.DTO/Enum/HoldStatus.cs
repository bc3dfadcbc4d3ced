namespace SCM.WMS7.DTO.Enum
{
    public enum HoldStatus
    {
        UnHold,
        Hold,
        IsHold,
        PartUnHold,
    }
}
