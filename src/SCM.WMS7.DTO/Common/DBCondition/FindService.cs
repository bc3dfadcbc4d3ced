namespace SCM.WMS7.DTO.Common.DBCondition
{
    public static class FindService
    {
    }
}
