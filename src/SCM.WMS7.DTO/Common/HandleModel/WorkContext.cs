namespace SCM.WMS7.DTO.Common.HandleModel
{
    public static class WorkContext
    {
    }
}
