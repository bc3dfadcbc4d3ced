namespace SCM.WMS7.DTO.CustomsDeclaration.Dorletix
{
    public class EmployDto
    {
    }
}
