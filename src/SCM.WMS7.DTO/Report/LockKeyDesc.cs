namespace SCM.WMS7.DTO.Report
{
    public static class LockKeyDesc
    {
    }
}
