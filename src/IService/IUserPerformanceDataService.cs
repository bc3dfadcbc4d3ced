using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{


    /// <summary>
    /// Contract for staff performance records: search, load for edit, save, delete, batch save,
    /// import and quantity refresh.
    /// </summary>
    public interface IUserPerformanceDataService
    {
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<UserPerformanceDataQueryDTO> GetUserPerformanceDataDtoList(SearchParameters searchParameters);

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        List<SCM.WMS7.DTO.Other.SyncResult> DeleteUserPerformanceData(List<string> keyValues);

        /// <summary>
        /// 编辑时加载数据源
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        UserPerformanceDataEditDTO GetUserPerformanceDataEditDto(string guid, string userid);

        /// <summary>
        /// 保存操作
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        bool SaveUserPerformanceData(UserPerformanceDataEditDTO model);

        /// <summary>
        /// Saves many records in one call; the warehouse config may be null, in which case the
        /// implementation decides which warehouse applies.
        /// </summary>
        void BatchSaveUserPerformanceData(List<UserPerformanceDataEditDTO> models, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null);

        /// <summary>
        /// 更新绩效人员数量以及绩效数量
        /// </summary>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        List<UserPerformanceDataUpdateQtyQueryDTO> GetUpdateQty(List<object[]> keyValues);

        /// <summary>
        /// Import returns one result object per input item, so callers can report rows that fail
        /// individually.
        /// </summary>
        List<object> ImportUserPerformanceData(List<UserPerformanceDataEditDTO> items);
    }
}
