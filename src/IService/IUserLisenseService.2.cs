/*
 * Declares user license rules and their user details, area authorizations, task-assignment
 * sequences and automatic task assignment. Only the members marked OperationContract take part in
 * the WCF contract. SetTaskRelatedData, SetOptions and SetUserIds return nothing, so their values
 * can only affect later calls, such as AssignTask and AutoAssignOrderStockupTask, through instance
 * state.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using System.ServiceModel;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// ServiceContract marks this interface as a WCF contract, and only the four OperationContract
    /// members below are exposed as operations.
    /// </summary>
    [ServiceContract]
    public interface IUserLisenseService
    {
        /// <summary>
        /// Search results are filtered by dynamic search parameters.
        /// </summary>
        [OperationContract]
        List<UserLisenseQueryDTO> GetUserLisenseQueryByParam(SearchParameters searchParameters);

        /// <summary>
        /// Search results for license detail rows are filtered the same way.
        /// </summary>
        [OperationContract]
        List<UserLisenseDetailQueryDTO> GetUserLisenseDetailQueryByParam(SearchParameters searchParameters);
        /// <summary>
        /// 取消用户明细的权限
        /// </summary>
        /// <param name="ruleid"></param>
        /// <param name="userInfoIdList"></param>
        /// <param name="lineid"></param>
        /// <returns></returns>
        [OperationContract]
        bool UserLisenseCancelAuthorization(string ruleid, List<string> userInfoIdList, decimal lineid);

        /// <summary>
        /// 设置用户明细的权限
        /// </summary>
        /// <param name="saveList"></param>
        /// <param name="ruleid"></param>
        /// <returns></returns>
        [OperationContract]
        bool UserLisenseSetAuthorization(List<UserLisenseQueryDTO> saveList, string ruleid,decimal lineid);
        /// <summary>
        /// From here down, no member carries OperationContract.
        /// </summary>
        UserLisenseEditDTO GetUserLisenseEditDTO(string GUID);
        bool SaveUserLisense(UserLisenseEditDTO model);
        /// <summary>
        /// The plural save takes a list but still reports a single bool.
        /// </summary>
        bool SaveUserLisenses(List<UserLisenseEditDTO> models);
        bool SaveUserLisenseDetail(UserLisenseDetailEditDTO model);
        /// <summary>
        /// Returns a list of SyncResult, while the detail delete below returns one bool.
        /// </summary>
        List<SyncResult> DeleteUserLisense(List<string> userids);
        bool DeleteUserLisenseDetail(List<string> guids);
        void AreaSetAuthorization(List<UserAreaQueryDTO> saveList, string userid);

        /// <summary>
        /// The first overload applies one sequence value to many users; the overload below takes
        /// per-user DTOs scoped to a detail line id.
        /// </summary>
        void SetTaskAssignSequence(string ruleId, List<string> userIds, decimal taskAssignSequence);

        void SetTaskAssignSequence(string ruleId, List<UserAuthorzationQueryDTO> taskAssignSequences, decimal lineid);

        void AreaCancelAuthorization(List<string> areaids, string userid);

        /// <summary>
        /// Copies from one source user to each of the target users.
        /// </summary>
        void CopyLisenseDetailsAndAuthArea(string fromuserid, List<string> touserids);

        void AssignTask(SearchParameters searchParameters);

        void SetTaskRelatedData(string taskOrderType = null, SearchParameters taskSearch = null, AssignTaskByUserLisenseOptions taskOptions = null);

        void SetOptions(AssignTaskByUserLisenseOptions taskOptions);

        void SetUserAreaGainSequences(string userid, List<AreaAuthorzationQueryDTO> userAreaSequences);

        bool IsIncludeAllWarehouseTask { get; set; }

        /// <summary>
        /// Takes a shipping_order entity and returns a string.
        /// </summary>
        string GenerateLocConvergeByAutoAssign(Model.Models.shipping_order order);

        void AutoAssignOrderStockupTask(List<Model.Models.v_shipping_stockup_assign_task> stockups);

        void SetUserIds(List<string> userIds); 

        /// <summary>
        /// A get-only list of area ids; the two checks below test a user against a zone or against
        /// an area.
        /// </summary>
        List<string> UserAreaAuthorizationAreas { get; }

        bool IsUserAreaAuthorizationInZone(string userId, string zoneId);

        bool IsUserAreaAuthorizationInArea(string userId, string areaId);
    }
}
