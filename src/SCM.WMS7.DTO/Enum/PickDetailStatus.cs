namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Pick status of a wave pick task line (PICK_STATUS, int): picked is 30, the code the same customisation
    /// compares PICK_STATUS with as OrderStatus.Confirmed/Picked.
    /// </summary>
    public enum PickDetailStatus
    {
        Picked = 30,
    }
}
