namespace SCM.WMS7.DTO.Enum
{
    public enum LocPlaceHolders
    {
        Loc,
        CaseLoc,
        PieceLoc,
    }
}
