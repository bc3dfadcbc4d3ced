namespace SCM.WMS7.DTO.Customization.JALROTOR
{
    public class DollyBusinessHandleDTO
    {
    }
}
