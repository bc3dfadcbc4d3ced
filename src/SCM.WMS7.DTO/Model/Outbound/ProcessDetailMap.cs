namespace SCM.WMS7.DTO.Model.Outbound
{
    public static class ProcessDetailMap
    {
    }
}
