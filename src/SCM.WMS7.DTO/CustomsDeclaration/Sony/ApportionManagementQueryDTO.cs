namespace SCM.WMS7.DTO.CustomsDeclaration.Sony
{
    public class ApportionManagementQueryDTO
    {
    }
}
