using System.Collections.Generic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.ServiceModel;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.CommonModels.SearchParameters;
using Quantum.Utility;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Location service contract. Several members act on the location that SetParam bound, so call
    /// SetParam before UpdateLocationStatus and the other single-location operations.
    /// </summary>
    [ServiceContract]
    public interface ILocationService
    {
        /// <summary>
        /// 获取库位信息 - DataGrid 专用接口
        /// </summary>
        /// <param name="searchParameters">网格参数</param>
        /// <returns>库位库存数据列表</returns>
        /// <exception cref="MessageBox">查询的仓库Id不能为空</exception>
        List<location> Search(SearchParameters searchParameters, bool isEmptyLoc = false);

        /// <summary>
        /// 获取库位信息 - DataGrid 专用接口
        /// </summary>
        /// <param name="searchParameters">网格参数</param>
        /// <returns>库位库存数据列表</returns>
        List<LocationQueryDTO> GetLocationDtoList(SearchParameters searchParameters);

        /// <summary>
        /// 获取库位区域信息 - DataGrid 专用接口 （API使用）
        /// </summary>
        /// <param name="searchParameters">网格参数</param>
        /// <returns>库位库存数据列表</returns>        
        List<object> SearchLocationArea(SearchParameters searchParameters);

        /// <summary>
        /// 获取SKU所有的拣货库位（包括虚拟库位）
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<LocationQueryDTO> GetSkuAllLocations(SearchParameters searchParameters);

        /// <summary>
        /// 获取库位信息，圈选区域创建使用 - 得到库位信息
        /// </summary>
        /// <param name="zoneId">区域id</param>
        /// <returns>List<LocationQueryDTO></returns>
        List<LocationQueryDTO> GetLocationDtoList(string areaId, string zoneid, List<string> locationIds);

        /// <summary>
        /// 删除库位主表和详细部分（孤儿库位可能会有，在库位主表中单独删除）
        /// </summary>
        /// <param name="listKey"></param>
        /// <returns>True 表示删除成功，False 表示删除失败</returns>
        bool DeleteLocation(List<string> listKey);

        /// <summary>
        /// 删除库位信息 - 使用Sync
        /// </summary>
        /// <param name="listKey">库位Id集合</param>
        /// <returns>是否成功</returns>
        /// <exception cref="MessageBox">有库存的库位，不能被删除！</exception>
        List<SyncResult> Delete(List<string> listKey);

        /// <summary>
        /// 通过库位id查询库位信息
        /// </summary>
        /// <param name="locationId">库位id</param>
        /// <returns>库位查询Dto</returns>
        LocationQueryDTO LocationQueryDtoByLocationId(string locationId);

        /// <summary>
        /// 保存库位信息，新增一个库位
        /// </summary>
        /// <param name="model">库位</param>
        /// <returns>true 表示成功，false表示失败</returns>
        bool SaveLocation(LocationEditDTO model);

        /// <summary>
        /// 新增单个库位（圈选创建库位或者新增库位）
        /// </summary>
        /// <param name="dataList">库位数据集合信息</param>
        /// <param name="locInfo">库位属性公用信息</param>
        /// <returns></returns>
        List<SyncResult> SaveBuildLocation(string dataList, LocationEditDTO locInfo);

        /// <summary>
        /// 根据loc初始化
        /// </summary>
        /// <param name="loc"></param>
        void SetParam(string loc);

        /// <summary>
        /// 根据<see cref="location"/>初始化
        /// </summary>
        /// <param name="locationModel"></param>
        void SetParam(location locationModel);

        /// <summary>
        /// 更新库位状态
        /// </summary>
        /// <param name="locStatus">目标状态</param>
        void UpdateLocationStatus(string locStatus);

        /// <summary>
        /// Binds the service through an options object. The bound options are then readable through
        /// Options.
        /// </summary>
        void SetParam(LocationOptions locationOptions);

        /// <summary>
        /// 计算下一个库位
        /// </summary>
        /// <param name="locIdList">库位ID列表</param>
        /// <param name="currentLoc">当前库位</param>
        /// <param name="direction">方向</param>
        /// <returns>下一个库位，找不到返回 null</returns>
        string CalcNextLoc(List<string> locIdList, string currentLoc, LocDirection direction = LocDirection.FWD);

        /// <summary>
        /// 根据当前库位类型、状态、是否有待处理任务，检验是否可释放
        /// </summary>
        /// <param name="v">补货任务</param>
        /// <returns></returns>
        SyncResult ReleaseOfLocation(replenishment v);

        /// <summary>
        /// 通过条件获取包含拣货路径编码、名称与库位编码集合信息
        /// </summary>
        /// <param name="searchParameters">网格参数</param>
        /// <returns>List<<see cref="LocationPickRouteQueryDTO"/>></returns>
        List<LocationPickRouteQueryDTO> GetLocationPickRoute(SearchParameters searchParameters);

        /// <summary>
        /// 库位冻结
        /// </summary>
        /// <param name="locIds">库位ID列表</param>
        void Hold(List<string> locIds);

        /// <summary>
        /// 设置locationModle的IsCommit属性
        /// </summary>
        /// <param name="isCommit"></param>
        void SetIsCommit(bool isCommit);

        /// <summary>
        /// 对外更新库位表UDF接口
        /// </summary>
        /// <param name="udfDto">UDF</param>
        void UpdateLocationUdf(UpdateUdfDTO udfDto);

        /// <summary>
        /// Sets the active flag on every location in the zone. activeValue is passed through as a
        /// string.
        /// </summary>
        void UpdateLocationActiveByZoneId(string zoneId,string activeValue);

        /// <summary>
        /// 冻结库位
        /// </summary>
        /// <param name="locs">库位列表</param>
        void HoldLoc(List<string> locs);

        /// <summary>
        /// 释放库位
        /// </summary>
        /// <param name="locs">库位列表</param>
        void ReleaseLoc(List<string> locs);

        /// <summary>
        /// 库位维护
        /// </summary>
        /// <param name="locs">库位列表</param>
        void MaintainLoc(List<string> locs);

        /// <summary>
        /// 预约库位
        /// </summary>
        /// <param name="locs">库位列表</param>
        void AppointmentLoc(List<string> locs);

        /// <summary>
        /// Changes the status of all locations in a passage. passage may be null.
        /// </summary>
        void ModifyLocStatusByPassage(decimal? passage,string status);

        /// <summary>
        /// Sets the same status on each location code listed.
        /// </summary>
        void ModifyLocStatusByLoc(List<string> locs, string status);
        /// <summary>
        /// 库位验证
        /// </summary>
        /// <param name="loc">库位</param>
        /// <param name="operationType">操作类型</param>
        /// <param name="businessType">业务类型</param>
        /// <param name="locStrategyData">库位策略数据</param>
        /// <param name="nowOrderLocStrategyDatas">当前单据的库位策略数据</param>
        void LocValidateCheck(string loc, LocStrategyOperationType operationType, LocStrategyBusinessType businessType, LocStrategyData locStrategyData, List<LocStrategyData> nowOrderLocStrategyDatas = null);

        /// <summary>
        /// 校验库位是否有未完成任务，如果有则不能操作
        /// </summary>
        /// <param name="loc">库位号</param>
        void ValidateWhetherIncludeUnfinishedTask(string loc);

        /// <summary>
        /// 通过条件获取库位信息
        /// </summary>
        /// <param name="areaId"></param>
        /// <param name="zoneid"></param>
        /// <param name="locationIds"></param>
        /// <returns></returns>
        List<location> GetLocations(string areaId, string zoneid, List<string> locationIds = null);

        /// <summary>
        /// Updates UDF values for many locations in one call, one edit DTO per location.
        /// </summary>
        void BatchUpdateLocUdf(List<LocationEditDTO> locDatas);

        /// <summary>
        /// 查询存储库位
        /// </summary>
        /// <param name="search">查询DTO</param>
        /// <returns>查询结果</returns>
        List<location> QuerySearch(QueryModel search);

        /// <summary>
        /// 查询单个库位
        /// </summary>
        /// <param name="loc">查询的库位</param>
        /// <returns>location</returns>
        location Get(string loc);

        /// <summary>
        /// 库位选项
        /// </summary>
        LocationOptions Options { get; }

    }
}
