using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// CheckExist, CheckStatusIsFree and the parameterless Occupy take no record of their own. They
    /// can only act on service state, such as the LocConverge record.
    /// </summary>
    public interface ILocationConvergeService
    {
        location_converge LocConverge { get; }
        
        bool SaveLocationConverge(LocationConvergeEditDTO locationConvergeEdit);
        
        List<SyncResult> DeleteLocationConverge(List<string> ids);

        /// <summary>
        /// 将数据状态更改成空闲
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> SetfreeLocationConverge(List<string> ids);
        
        LocationConvergeEditDTO GetLocationConvergeEdit(string locationConvergeID);

        /// <summary>
        /// 批量修改汇聚 汇聚模式
        /// </summary>
        /// <param name="idList"></param>
        /// <param name="isActive"></param>
        void BatchDisableEnableLoctionConverge(List<string> idList, string isActive);

        /// <summary>
        /// 释放活动区，将其中的任务释放掉
        /// </summary>
        /// <param name="locConvergeModelList"></param>
        void FreeLocConverge(List<location_converge> locConvergeModelList);

        void Init(string locConvergeId);

        /// <summary>
        /// 根据规则筛选符合条件的活动区 ，释放掉
        /// </summary>
        /// <param name="isForce"></param>
        void Section(bool? isForce = null);

        /// <summary>
        /// 占有接口
        /// </summary>
        void Occupy();
        void Occupy(int current);

        /// <summary>
        /// 查询方法
        /// </summary>
        /// <param name="search"></param>
        /// <param name="ruleSetOrderFilterDTO"></param>
        /// <returns></returns>
        List<location_converge> Search(SearchParameters search, RuleSetOrderFilterDTO ruleSetOrderFilterDTO = null);

        void ChangeUdf(UDFSettingDTO udf);
        void RuleSetFilter(List<location_converge> list, RuleSetOrderFilterDTO orderFilter);
        void SetUdf(UDFSettingDTO udf);

        /// <summary>
        /// 筛选活动区，无效的筛选出去
        /// </summary>
        /// <param name="locConvergeIds"></param>
        /// <param name="waveId"></param>
        /// <returns></returns>
        List<string> FilterLocationConverge(List<string> locConvergeIds, string waveId);

        void CheckExist();
        void CheckStatusIsFree();
    }
}
