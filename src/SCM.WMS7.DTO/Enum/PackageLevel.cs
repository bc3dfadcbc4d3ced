namespace SCM.WMS7.DTO.Enum
{
    public enum PackageLevel
    {
        Case,
        Pallet,
        成托,
        按件,
        按箱,
    }
}
