namespace SCM.WMS7.DTO.CustomsDeclaration.Garrino
{
    public class WaveLotImportDTO
    {
    }
}
