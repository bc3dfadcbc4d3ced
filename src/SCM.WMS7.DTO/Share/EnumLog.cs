namespace SCM.WMS7.DTO.Share
{
    public static class EnumLog
    {
    }
}
