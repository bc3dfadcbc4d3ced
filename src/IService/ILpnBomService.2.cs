/*
 * Defines the service that keeps LPN BOM data. It searches, saves and recalculates completion
 * information. The caller can hand it a unit of work to share a data context, and can set receipt
 * detail history rows on the instance.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Declared without a summary comment, unlike most of its members.
    /// </summary>
    public interface ILpnBomService
    {
        /// <summary>
        /// 查询的LpnBom
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<LpnBomQueryDTO> SearchLpnBoms(SearchParameters seachParameters);

        /// <summary>
        /// 保存LpnBom
        /// </summary>
        /// <param name="lpnBomEdityDTO"></param>
        /// <param name="IsCalculateStatus">是否计算Lpn状态</param>
        void Save(LpnBomEditDTO lpnBomEdityDTO,bool IsCalculateStatus = true);

        /// <summary>
        /// 更新Lpn完成信息
        /// </summary>
        /// <param name="completeInfo"></param>
        void RecalCulationCompleteInfo(CompleteInfo completeInfo);

        /// <summary>
        /// Both filters default to null. The caller can limit the recalculation by LPN ids, by BOM
        /// ids, or pass neither.
        /// </summary>
        void RecalculateLpnBomInfo(List<string> lpnIds = null, List<string> bomIds = null);

        /// <summary>
        /// The completion type comes in as a plain string, not as an enum.
        /// </summary>
        List<CompleteLpnInfoDTO> GetCompleteLpnInfo(string CompleteType);


        /// <summary>
        /// 设置数据上下文
        /// </summary>
        /// <param name="unitOfWorkWrap"></param>
        void SetUnitOfWorkWrap(UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap);

        /// <summary>
        /// Stores a list of receipt detail history rows on the instance and returns nothing.
        /// </summary>
        void SetRdhs(List<receipt_detail_history> rdhs);
    }
}
