/*
 * Declares the contract for pick routes: saving and deleting routes and their containers, querying
 * and setting user authorisation, importing, processing a location group, assembling query rows,
 * loading one route and updating where a container stops. It extends IHasUdfSetting. Init takes a
 * pick route id, and Order exposes the route model.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.CommonModels.SearchParameters;
using Quantum.Utility;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.IService
{
    public interface ILocationPickRouteService : IHasUdfSetting
    {
        /// <summary>
        /// 拣货路径模型
        /// </summary>
        location_pick_route Order { get; }

        SimpleJsonData Save(LocationPickRouteEditDTO data);
        /// <summary>
        /// Takes the ids as one string, not a list, and reports the outcome as SimpleJsonData.
        /// </summary>
        SimpleJsonData Delete(string ids);
        SimpleJsonData DeleteContainer(string ids);
        SimpleJsonData SaveContainer(LocationPickRouteContainerEditDTO data);
        /// <summary>
        /// Authorisation rows are searched within the single pick route given by pickRouteId.
        /// </summary>
        List<LocationPickRouteAuthorizationQueryDTO> QueryAuthorization(SearchParameters searchParameters, string pickRouteId);
        SimpleJsonData SetAuthorization(string pickRouteId, string userIds, int options);
        /// <summary>
        /// Takes and returns untyped object lists.
        /// </summary>
        List<object> Import(List<object> data);
        SimpleJsonData ProcessLOC_GROUP(string locGroup);
        void AssemblyData(List<LocationPickRouteQueryDTO> list);

        location_pick_route Get(string pickRouteId);

        /// <summary>
        /// 设置任务标识
        /// </summary>
        /// <param name="workbench">工作台</param>
        void SetTaskTag(string workbench);

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="pickRouteId"></param>
        void Init(string pickRouteId);

        /// <summary>
        /// 更新拣货车或者流利架的滑到停留的库位
        /// </summary>
        /// <param name="location">容器位置__用于拣货到位</param>
        void UpdateLocation(ContainerLocation location);
    }
}
