using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 工作单品包数据处理接口
    /// </summary>
    public interface ILpnBomService
    {
        /// <summary>
        /// 查询工作单品包
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<LpnBomQueryDTO> SearchLpnBoms(SearchParameters seachParameters);

        /// <summary>
        /// 保存工作单品包
        /// </summary>
        /// <param name="lpnBomEdityDTO"></param>
        void Save(LpnBomEditDTO lpnBomEdityDTO,bool IsCalculateStatus = true);

        /// <summary>
        /// 根据lpn或者工作的单品包中的完成信息重新计算工作单品包中的完成和单品包的进度
        /// </summary>
        /// <param name="completeInfo"></param>
        void RecalCulationCompleteInfo(CompleteInfo completeInfo);

        /// <summary>
        /// 根据传入的Lpn和工作单品包主键重新计算工作单品包的完成数量和状态
        /// </summary>
        /// <param name="lpnIds">需要重新计算的托盘id，只计算该托盘下的工作单品包信息</param>
        /// <param name="bomIds">如果担保信息，则只计算bomid相应的单品包</param>
        void RecalculateLpnBomInfo(List<string> lpnIds = null,List<string> bomIds = null);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取完成类操作之前的完成数量信息（用于每种单品包第一个托盘的处理结果的传回）
        /// </summary>
        /// <param name="CompleteType">完成类型（拣货完成、补货完成、返工入库完成）--需要后确定 鉴于BomTO中是一个LPN对应一个条码，顾不再需要分品种统计</param>
        /// <returns></returns>
        List<CompleteLpnInfoDTO> GetCompleteLpnInfo(string CompleteType);
#endif

        /// <summary>
        /// Ties this service to the caller's unit of work so that its writes commit together with
        /// the caller's.
        /// </summary>
        void SetUnitOfWorkWrap(UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap);

        /// <summary>
        /// 设置入库单明细历史表
        /// </summary>
        /// <param name="rdhs">入库单明细历史表</param>
        void SetRdhs(List<receipt_detail_history> rdhs);
    }
}
