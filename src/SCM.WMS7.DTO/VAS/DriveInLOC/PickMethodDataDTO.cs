namespace SCM.WMS7.DTO.VAS.DriveInLOC
{
    public class PickMethodDataDTO
    {
    }
}
