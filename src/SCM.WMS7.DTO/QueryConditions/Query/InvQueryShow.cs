namespace SCM.WMS7.DTO.QueryConditions.Query
{
    public class InvQueryShow
    {
    }
}
