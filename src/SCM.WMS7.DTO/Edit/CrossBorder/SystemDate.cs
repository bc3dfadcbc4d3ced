namespace SCM.WMS7.DTO.Edit.CrossBorder
{
    public static class SystemDate
    {
    }
}
