namespace SCM.WMS7.DTO.CustomsDeclaration.SYDATEC
{
    public class InitialInspectEditDTO
    {
    }
}
