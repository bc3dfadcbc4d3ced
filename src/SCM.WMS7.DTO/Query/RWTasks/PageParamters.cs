namespace SCM.WMS7.DTO.Query.RWTasks
{
    public class PageParamters
    {
    }
}
