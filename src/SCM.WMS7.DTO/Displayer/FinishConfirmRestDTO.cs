namespace SCM.WMS7.DTO.Displayer
{
    public class FinishConfirmRestDTO
    {
    }
}
