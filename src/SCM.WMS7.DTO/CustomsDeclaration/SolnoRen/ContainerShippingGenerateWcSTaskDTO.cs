namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class ContainerShippingGenerateWcSTaskDTO
    {
    }
}
