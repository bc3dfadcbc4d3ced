/*
 * Step-numbered inbound flow processor that receives receipt related data and cached owner info
 * through setters, on top of the id-based Exceute and the auto-next flag from IFlowProcessor.
 */
using Dapper;
using SCM.WMS7.Common.Tools;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Inbound;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IInboundFlowProcessor : IFlowProcessor
    {
        /// <summary>
        /// 关联数据
        /// </summary>
        /// <param name="relatedData"></param>
        void SetRelatedData(ReceiptRelatedData relatedData);


        /// <summary>
        /// 拥有数据
        /// </summary>
        /// <param name="ownerData"></param>
        void SetOwnerData(CacheOwnerInfo ownerData);

        int Step { get; }
    }
}
