using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Stateful service. Init or Section sets LocConverge first, and Occupy, CheckExist and
    /// CheckStatusIsFree act on that current record.
    /// </summary>
    public interface ILocationConvergeService
    {
        /// <summary>
        /// 基础属性
        /// </summary>
        location_converge LocConverge { get; }

        /// <summary>
        /// 保存t_location_converge
        /// </summary>
        /// <param name="locationConvergeEdit">t_location_converge数据</param>
        /// <returns>是否保存成功</returns>
        bool SaveLocationConverge(LocationConvergeEditDTO locationConvergeEdit);

        /// <summary>
        /// 删除集混数据及集混释放集混量
        /// </summary>
        /// <param name="ids">集混ID</param>
        /// <returns>删除后需再次操作的集混</returns>
        List<SyncResult> DeleteLocationConverge(List<string> ids);

        /// <summary>
        /// 释放占用：释放集混占用记录、释放集混量
        /// </summary>
        /// <param name="ids">集混ID</param>
        /// <returns>释放占用后需再次操作的集混</returns>
        List<SyncResult> SetfreeLocationConverge(List<string> ids);

        /// <summary>
        /// 获取集混设置编辑Data
        /// </summary>
        /// <param name="locationConvergeID"></param>
        /// <returns></returns>
        LocationConvergeEditDTO GetLocationConvergeEdit(string locationConvergeID);

        /// <summary>
        /// 根据ID批量启用禁用t_location_converge
        /// </summary>
        /// <param name="idList">数据信息</param>
        void BatchDisableEnableLoctionConverge(List<string> idList, string isActive);

        /// <summary>
        /// 集混释放占用
        /// </summary>
        /// <param name="locConvergeModelList">可释放的集混list(阈值为0)</param>
        void FreeLocConverge(List<location_converge> locConvergeModelList);

        /// <summary>
        /// 通过指定 location_converge_id 初始化，定位到具体的一条记录
        /// </summary>
        /// <param name="locConvergeId"></param>
        void Init(string locConvergeId);

        /// <summary>
        /// 分配区域集混：
        ///     1、初始化集混数据
        ///     2、查询符合条件的区域集混
        ///     3、区域集混分配量
        /// </summary>
        void Section(bool? isForce = null);

        /// <summary>
        /// 占用集混量
        /// </summary>
        void Occupy();
        /// <summary>
        /// Overload of Occupy that takes an explicit current value instead of the amount derived
        /// from the initialised record.
        /// </summary>
        void Occupy(int current);

        /// <summary>
        /// 查询集混
        /// </summary>
        /// <param name="search">查询DTO</param>
        /// <returns>查询结果</returns>
        List<location_converge> Search(SearchParameters search, RuleSetOrderFilterDTO ruleSetOrderFilterDTO = null);

        /// <summary>
        /// 修改UDF字段值
        /// </summary>
        /// <param name="udf">修改UDF字段值</param>
        /// <exception cref="Exception">业务规则不满足时触发</exception>
        void ChangeUdf(UDFSettingDTO udf);

        /// <summary>
        /// 更具订单信息筛选出满足条件的集混
        /// </summary>
        /// <param name="list"></param>
        /// <param name="orderFilter"></param>
        void RuleSetFilter(List<location_converge> list, RuleSetOrderFilterDTO orderFilter);

        /// <summary>
        /// 设置集混的udf
        /// </summary>
        /// <param name="udf">集混udf</param>
        void SetUdf(UDFSettingDTO udf);

        /// <summary>
        /// 整合
        ///     整合车道集混
        ///     整合渠道集混
        ///     按整合条件整合所有集混
        /// </summary>
        List<string> FilterLocationConverge(List<string> locConvergeIds, string waveId);

        /// <summary>
        /// 判断该集混是否存在数据库中
        /// </summary>
        void CheckExist();

        /// <summary>
        /// 判断集混状态是否为空闲
        /// </summary>
        void CheckStatusIsFree();
    }
}
