namespace SCM.WMS7.DTO.CustomsDeclaration.Mivirio
{
    public class TempLocationDTO
    {
    }
}
