namespace SCM.WMS7.DTO.CustomsDeclaration.Altetix
{
    public class SerialNoReceivingDataDTO
    {
    }
}
