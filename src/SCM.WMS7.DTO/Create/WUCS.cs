namespace SCM.WMS7.DTO.Create
{
    public static class WUCS
    {
    }
}
