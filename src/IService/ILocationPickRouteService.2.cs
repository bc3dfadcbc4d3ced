/*
 * Defines the location pick route service, which also carries UDF settings through IHasUdfSetting.
 * It saves and deletes routes and their containers, controls which users may use a route, and
 * imports data. Writes answer with SimpleJsonData rather than throwing typed results back to the
 * caller.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 库位路线服务接口
    /// </summary>
    public interface ILocationPickRouteService : IHasUdfSetting
    {

        /// <summary>
        /// Exposes the pick route entity held by the instance, of the same type that Get returns.
        /// </summary>
        location_pick_route Order { get; }
        SimpleJsonData Save(LocationPickRouteEditDTO data);
        /// <summary>
        /// Ids come in as a single string, not a list, both here and in DeleteContainer.
        /// </summary>
        SimpleJsonData Delete(string ids);
        SimpleJsonData DeleteContainer(string ids);
        SimpleJsonData SaveContainer(LocationPickRouteContainerEditDTO data);
        List<LocationPickRouteAuthorizationQueryDTO> QueryAuthorization(SearchParameters searchParameters, string pickRouteId);
        /// <summary>
        /// Both the route and its users are passed as strings, and an int selects the option to
        /// apply.
        /// </summary>
        SimpleJsonData SetAuthorization(string pickRouteId, string userIds, int options);
        List<object> Import(List<object> data);
        SimpleJsonData ProcessLOC_GROUP(string locGroup);
        void AssemblyData(List<LocationPickRouteQueryDTO> list);
        location_pick_route Get(string pickRouteId);

        /// <summary>
        /// 设置作业台对应的任务标签
        /// </summary>
        /// <param name="workbench"></param>
        void SetTaskTag(string workbench);
        void Init(string pickRouteId);

        /// <summary>
        /// Takes no route id, so it acts on a route the instance already holds, which Order
        /// exposes.
        /// </summary>
        void UpdateLocation(ContainerLocation location);
    }
}
