namespace SCM.WMS7.DTO.Query.RWTasks
{
    public class inv_lpnDTO
    {
    }
}
