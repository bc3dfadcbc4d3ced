namespace SCM.WMS7.DTO.Workbench
{
    public class OrderSowingGridPortDTO
    {
    }
}
