/*
 * GetProvide and CreateProvide both return a tally ILoadDataProvide for the given order-id info.
 */
using SCM.WMS7.DTO.Api.Request;

namespace SCM.WMS7.Service.Inbound.Tally
{
    /// <summary>
    /// 加载理货单数据提供者管理接口
    /// </summary>
    public interface ILoadDataProvideManager
    {
        ILoadDataProvide GetProvide(TallyOrderIdInfo orderId);

        ILoadDataProvide CreateProvide(TallyOrderIdInfo orderIdInfo);
    }
}
