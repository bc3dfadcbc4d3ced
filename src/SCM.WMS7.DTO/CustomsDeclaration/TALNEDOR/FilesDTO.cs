namespace SCM.WMS7.DTO.CustomsDeclaration.TALNEDOR
{
    public class FilesDTO
    {
    }
}
