namespace SCM.WMS7.DTO.CustomsDeclaration.Solvetra
{
    public class BarCodeResolveDTO
    {
    }
}
