/*
 * Defines the location service, marked as a WCF ServiceContract. It searches locations and maps
 * them to query DTOs, saves and deletes them, and changes status for single locations, for lists
 * of locations, by passage or by zone. Some members act on a location given as an argument. Others
 * take no location at all and use what the instance already holds, set by one of the SetParam
 * overloads and exposed through Options.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.ServiceModel;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 货位服务接口
    /// </summary>
    [ServiceContract]
    public interface ILocationService
    {
        /// <summary>
        /// isEmptyLoc defaults to false, so a plain call does not ask for empty locations only.
        /// </summary>
        List<location> Search(SearchParameters searchParameters,bool isEmptyLoc=false);
        List<LocationQueryDTO> GetLocationDtoList(SearchParameters searchParameters);
        List<object> SearchLocationArea(SearchParameters searchParameters);
        List<LocationQueryDTO> GetSkuAllLocations(SearchParameters searchParameters);
        List<LocationQueryDTO> GetLocationDtoList(string areaId, string zoneid, List<string> locationIds);
        /// <summary>
        /// Reports one bool for the whole batch, while Delete returns one SyncResult per entry.
        /// </summary>
        bool DeleteLocation(List<string> listKey);
        List<SyncResult> Delete(List<string> listKey);
        LocationQueryDTO LocationQueryDtoByLocationId(string locationId);
        bool SaveLocation(LocationEditDTO model);
        /// <summary>
        /// The locations to build come in as one string, with a LocationEditDTO passed alongside
        /// them.
        /// </summary>
        List<SyncResult> SaveBuildLocation(string dataList, LocationEditDTO locInfo);
        void SetParam(string loc);
        void SetParam(location locationModel);
        /// <summary>
        /// Takes only the new status, so it needs a location set earlier through SetParam.
        /// </summary>
        void UpdateLocationStatus(string locStatus);
        void SetParam(LocationOptions locationOptions);
        /// <summary>
        /// Picks a location from locIdList measured against currentLoc. Direction defaults to Left
        /// when not given.
        /// </summary>
        string CalcNextLoc(List<string> locIdList, string currentLoc, LocDirection direction = LocDirection.Left);
        SyncResult ReleaseOfLocation(replenishment v);
        List<LocationPickRouteQueryDTO> GetLocationPickRoute(SearchParameters searchParameters);
        void Hold(List<string> locIds);
        /// <summary>
        /// Sets a flag on the instance, so later writes depend on the value it holds.
        /// </summary>
        void SetIsCommit(bool isCommit);
        void UpdateLocationUdf(UpdateUdfDTO udfDto);
        void UpdateLocationActiveByZoneId(string zoneId,string activeValue);
        void HoldLoc(List<string> locs);
        void ReleaseLoc(List<string> locs);
        void MaintainLoc(List<string> locs);
        void AppointmentLoc(List<string> locs);
        /// <summary>
        /// A null passage is allowed by the signature.
        /// </summary>
        void ModifyLocStatusByPassage(decimal? passage,string status);
        void ModifyLocStatusByLoc(List<string> locs, string status);
        /// <summary>
        /// Returns nothing, so its checks can only act through side effects or exceptions.
        /// </summary>
        void LocValidateCheck(string loc, LocStrategyOperationType operationType, LocStrategyBusinessType businessType, LocStrategyData locStrategyData, List<LocStrategyData> nowOrderLocStrategyDatas);
        void ValidateWhetherIncludeUnfinishedTask(string loc);
        /// <summary>
        /// locationIds is optional and defaults to null.
        /// </summary>
        List<location> GetLocations(string areaId, string zoneid, List<string> locationIds = null);
        void BatchUpdateLocUdf(List<LocationEditDTO> locDatas);
        List<location> QuerySearch(QueryModel search);
        location Get(string loc);
        LocationOptions Options { get; }
    }
}
