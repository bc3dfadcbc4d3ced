namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public class PickDetailGroupDTO
    {
    }
}
