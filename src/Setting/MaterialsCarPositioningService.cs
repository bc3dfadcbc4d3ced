/*
 * Looks up containers, zones and converge locations by id, runs list queries for converge and
 * sorting locations, and saves converge location changes. Every read wraps its call in a try/catch
 * that turns any exception into a null result, so callers must handle null from each getter and
 * query. Writes go through the CRUD repository and are saved when the shared unit of work commits;
 * both update methods commit at once, so each call is its own save. GetFirstLocationConverge is
 * the one raw SQL path and picks a single converge location with status 10 in a given zone.
 */
using Dapper;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Enum;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using Quantum.Framework;
using System.Linq;
using System;
using Quantum.FrameWorkCore.BaseClass.Service;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.Setting
{
    public class MaterialsCarPositioningService : BaseService, IMaterialsCarPositioningService
    {
        /// <summary>
        /// The injected services are set once in the constructor and never reassigned, so every
        /// method works against the same repository and unit of work.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _crud;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;

        public MaterialsCarPositioningService(BaseDataServiceEx baseDataEx, CrudRepositoryBase crud, UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitofWork,
             IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            _unity = unity;
        }

        /// <summary>
        /// 获取容器信息
        /// </summary>
        /// <returns></returns>
        public SCM.WMS7.Model.Models.container GetContainer(string id)
        {
            try
            {
                return _crud.GetByID<SCM.WMS7.Model.Models.container>(id);
            }
            catch (Exception ex)
            {
                return null;
            }
        }


        /// <summary>
        /// 查询空集货位
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<LocationConvergeQueryDTO> GetLocationConvergeQuery(SearchParameters searchParameters)
        {
            try
            {
                // Maps the location_converge rows matched by the dynamic search to the query DTO;
                // the other three arguments are fixed values passed through to BaseDataServiceEx.
                return _baseDataEx.GetQueryModeList<location_converge, LocationConvergeQueryDTO>(searchParameters, "", null, "PC");
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// 获取 区域信息
        /// </summary>
        /// <returns></returns>
        public SCM.WMS7.Model.Models.zone GetZone(string id)
        {
            try
            {
                return _crud.GetByID<SCM.WMS7.Model.Models.zone>(id);
            }
            catch (Exception ex)
            {
                return null;
            }
        }


        /// <summary>
        /// 查询分拣货位
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<LocationQueryDTO> GetLocationQueryDTOList(SearchParameters searchParameters)
        {
            try
            {
                // Same query shape as GetLocationConvergeQuery, but over the location table and
                // mapped to LocationQueryDTO.
                return _baseDataEx.GetQueryModeList<location, LocationQueryDTO>(searchParameters, "", null, "PC");
            }
            catch (Exception ex)
            {
                return null;
            }
        }


        /// <summary>
        /// 更新货位
        /// </summary>
        /// <returns></returns>
        public void UpdateLocationConvergeAndContainer(container _container, location_converge _location_converge)
        {
            // Both updates are queued before a single commit, so the container and the converge
            // location are saved together in that one commit rather than one after the other.
            _crud.Update(_container);
            _crud.Update(_location_converge);
            _unitofWork.Commit(true);
        }


        /// <summary>
        /// 更新货位
        /// </summary>
        /// <returns></returns>
        public void UpdateLocationConverge(location_converge _location_converge)
        {
            _crud.Update(_location_converge);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 获取货位
        /// </summary>
        /// <param name="id">货位</param>
        public location_converge GetLocationConverge(string id)
        {
            try
            {
                return _crud.GetByID<location_converge>(id);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// 查找集货区
        /// </summary>
        /// <returns></returns>
        public LocationConvergeQueryDTO GetFirstLocationConverge(string zone_id)
        {
            try
            {
                // Backslashes are doubled first and single quotes second, so the value fits inside
                // the quoted literal below; for example A'1 becomes A''1. A null zone_id stays
                // null through the ?. operator.
                var safeZoneId = zone_id?.Replace("\\", "\\\\").Replace("'", "''");
                // Joins each converge location to its location row on LOC_CONVERGE = loc and then
                // to its zone, keeping locations whose loc_usage_sc is CollectLoc and converge
                // rows with status 10; LIMIT 1 returns at most one row, and with no ORDER BY any
                // matching row may be the one returned.
                string sql = @" " +
                                   "	SELECT " +
                                   "		  Location_Converge.* " +
                                   "	FROM " +
                                   "	Location_Converge " +
                                   "		INNER JOIN location ON Location_Converge.`LOC_CONVERGE`=location.loc " +
                                   "		INNER JOIN zone ON zone.ZONE_ID=location.ZONE_ID " +
                                   "	WHERE " +
                                   "		location.loc_usage_sc ='CollectLoc' AND Location_Converge.LOC_CONVERGE_STATUS = 10  "
                                   + $" AND  zone.ZONE_ID ='{safeZoneId}'  LIMIT 1  ";


                // The row is read as the location_converge entity and then mapped to
                // LocationConvergeQueryDTO; a failure in the query or the mapping is caught below
                // and yields null.
                return _crud.SqlQuery<location_converge>(sql).FirstOrDefault().Map<location_converge, LocationConvergeQueryDTO>();
            }
            catch (Exception ex)
            {
                return null;
            }
        }

    }
}
