namespace SCM.WMS7.DTO.Api
{
    public interface IGenerateShippingStockupDetailDataProcess
    {
        object GetProcessData();
    }
}
