namespace SCM.WMS7.DTO.Setup
{
    public interface IWarehouseControlService
    {
    }
}
