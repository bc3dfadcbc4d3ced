namespace SCM.WMS7.DTO.Other.Job
{
    public static class JobManageServiceProxy
    {
    }
}
