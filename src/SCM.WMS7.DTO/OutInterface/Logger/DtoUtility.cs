namespace SCM.WMS7.DTO.OutInterface.Logger
{
    public static class DtoUtility
    {
    }
}
