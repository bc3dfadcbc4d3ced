namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names the steps of wave allocation, from inventory queries and allocation to creating and
    /// triggering replenishment.
    /// </summary>
    public enum WaveAllocateStep
    {
        TrigerReplenishment,
        ExceedAllocateInv,
        SearchExceedInv,
        AllocateInv,
        SearchInv,
        CreateReplenishment,
        Allocate,
        ExceedAllocate,
        QueryInv,
    }
}
