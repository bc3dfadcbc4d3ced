namespace SCM.WMS7.DTO.Const.Interactive
{
    public class PushTaskDTO
    {
    }
}
