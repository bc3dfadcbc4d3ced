namespace SCM.WMS7.DTO.Other.Job
{
    public class JobKeyInfoDTO
    {
    }
}
