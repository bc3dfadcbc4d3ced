/*
 * Declares search, edit, save, delete and import operations over user performance data. Keys
 * arrive as strings for deletion and editing, but as object arrays for GetUpdateQty.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IUserPerformanceDataService
    {
        List<UserPerformanceDataQueryDTO> GetUserPerformanceDataDtoList(SearchParameters searchParameters);
        List<SyncResult> DeleteUserPerformanceData(List<string> keyValues);
        UserPerformanceDataEditDTO GetUserPerformanceDataEditDto(string guid, string userid);
        bool SaveUserPerformanceData(UserPerformanceDataEditDTO model);
        /// <summary>
        /// The warehouse config is optional and defaults to null, and nothing is returned, unlike
        /// the single SaveUserPerformanceData, which returns a bool.
        /// </summary>
        void BatchSaveUserPerformanceData(List<UserPerformanceDataEditDTO> models,WHConfigQueryDTO wh=null);
        List<UserPerformanceDataUpdateQtyQueryDTO> GetUpdateQty(List<object[]> keyValues);
        List<object> ImportUserPerformanceData(List<UserPerformanceDataEditDTO> items);
    }
}
