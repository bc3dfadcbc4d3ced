/*
 * GetProvide and CreateProvide both return a put-away ILoadDataProvide for the given order-id
 * info.
 */
using SCM.WMS7.DTO.Api.Request;

namespace SCM.WMS7.Service.Inbound.Putaway
{
    /// <summary>
    /// 加载上架单数据提供者管理接口
    /// </summary>
    public interface ILoadDataProvideManager
    {
        ILoadDataProvide GetProvide(PutawayOrderIdInfo orderId);

        ILoadDataProvide CreateProvide(PutawayOrderIdInfo orderIdInfo);
    }
}
