namespace SCM.WMS7.DTO.Other.HangFire
{
    public interface ISyncService
    {
    }
}
