namespace SCM.WMS7.DTO.Excel
{
    public static class DIC_YORN
    {
    }
}
