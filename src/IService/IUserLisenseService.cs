/*
 * Declares a WCF service contract for user lisense rules. Only the four members marked
 * OperationContract are exposed as service operations, and they cover querying and granting or
 * cancelling authorization for users under a rule and line id. The remaining members edit lisense
 * records, area authorization and task-assignment sequences, and drive task assignment. Because
 * AssignTask takes only search parameters, values given through SetTaskRelatedData, SetOptions,
 * SetUserIds and IsIncludeAllWarehouseTask can reach it only through the instance.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.ServiceModel;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Interface;

namespace SCM.WMS7.Service.IService
{
    [ServiceContract]
    public interface IUserLisenseService
    {
        #region 属性

        /// <summary>
        /// 当前用户区域授权下的区域
        /// </summary>
        List<string> UserAreaAuthorizationAreas { get; }

        #endregion

        #region 通用方法
         [OperationContract]
        List<UserLisenseQueryDTO> GetUserLisenseQueryByParam(SearchParameters searchParameters);

        [OperationContract]
        List<UserLisenseDetailQueryDTO> GetUserLisenseDetailQueryByParam(SearchParameters searchParameters);

        /// <summary>
        /// 【UserLisenseSet】
        /// </summary>
        [OperationContract]
        bool UserLisenseCancelAuthorization(string ruleid, List<string> userInfoIdList,decimal lineid);

        /// <summary>
        /// Grants authorization to the listed users under one rule and line id, which is the
        /// counterpart of UserLisenseCancelAuthorization.
        /// </summary>
        [OperationContract]
        bool UserLisenseSetAuthorization(List<UserLisenseQueryDTO> saveList,string ruleid,decimal lineid);

        #endregion

        #region 

        UserLisenseEditDTO GetUserLisenseEditDTO(string GUID);

        bool SaveUserLisense(UserLisenseEditDTO model);

        bool SaveUserLisenses(List<UserLisenseEditDTO> models);

        bool SaveUserLisenseDetail(UserLisenseDetailEditDTO model);

        /// <summary>
        /// Deletes by user id and returns a SyncResult list, while detail deletion takes guids and
        /// returns one bool.
        /// </summary>
        List<SyncResult> DeleteUserLisense (List<string> userids);

        bool DeleteUserLisenseDetail(List<string> guids);
        void AreaSetAuthorization(List<UserAreaQueryDTO> saveList, string userid);

        /// <summary>
        /// This overload gives one sequence value to every listed user, while the next overload
        /// takes a sequence per user together with a line id.
        /// </summary>
        void SetTaskAssignSequence(string ruleId, List<string> userIds,decimal taskAssignSequence);

        void SetTaskAssignSequence(string ruleId,List<UserAuthorzationQueryDTO> taskAssignSequences, decimal lineid);

        #endregion

        void AreaCancelAuthorization(List<string> areaids, string userid);

        /// <summary>
        /// 复制登录账号信息
        /// </summary>
        /// <param name="fromuserid">源头</param>
        /// <param name="touserids">目标</param>
        void CopyLisenseDetailsAndAuthArea(string fromuserid, List<string> touserids);

        void AssignTask(SearchParameters searchParameters);

        /// <summary>
        /// 分派任务
        /// </summary>
        /// <param name="taskOrderType">任务分派搜索对象类型，通常为分派类型机分派模块UDf</param>
        /// <param name="taskSearch">分派任务时任务搜索对象</param>
        /// <param name="taskOptions">分派任务时选项对象</param>
        void SetTaskRelatedData(string taskOrderType = null, SearchParameters taskSearch = null,
            AssignTaskByUserLisenseOptions taskOptions = null);

        void SetOptions(AssignTaskByUserLisenseOptions taskOptions);

        void SetUserAreaGainSequences(string userid,List<AreaAuthorzationQueryDTO> userAreaSequences);

        bool IsIncludeAllWarehouseTask { get; set; }

        /// <summary>
        /// Returns a string built for a single shipping order.
        /// </summary>
        string GenerateLocConvergeByAutoAssign(shipping_order order);

        void AutoAssignOrderStockupTask(List<v_shipping_stockup_assign_task> stockups);

        void SetUserIds(List<string> userIds);

        /// <summary>
        /// The zone check and the area check below take the same user id and differ only in the
        /// scope they test.
        /// </summary>
        bool IsUserAreaAuthorizationInZone(string userId, string zoneId);

        bool IsUserAreaAuthorizationInArea(string userId, string areaId);
    }
}
