namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Pack levels, compared with a pack detail's PACK_LEVEL as the member's number (OrdinalCode): the
    /// piece is "1", the case "3" and the pallet "4" (the case unit is taken at "3", the pallet's at "4";
    /// the allocation by pack code gets its pack detail by the level, GetPack(level)). 按件 is the piece
    /// level under the allocation's name.
    /// </summary>
    public enum PackageLevel
    {
        Case = 3,
        Pallet = 4,
        按件 = 1,
    }
}
