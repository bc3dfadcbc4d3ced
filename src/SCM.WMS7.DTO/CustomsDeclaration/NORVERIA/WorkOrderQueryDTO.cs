namespace SCM.WMS7.DTO.CustomsDeclaration.NORVERIA
{
    public class WorkOrderQueryDTO
    {
    }
}
