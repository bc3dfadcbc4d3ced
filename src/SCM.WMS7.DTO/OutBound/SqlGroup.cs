namespace SCM.WMS7.DTO.OutBound
{
    public static class SqlGroup
    {
    }
}
