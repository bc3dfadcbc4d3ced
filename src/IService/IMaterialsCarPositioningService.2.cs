/*
 * Declares lookups for containers, zones, locations and location_converge records, and updates
 * that write a location_converge alone or together with a container.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7.Interfaces.Base;
using SCM.Contract.Common.Interfaces;

namespace SCM.WMS7.Service.IService
{
    public interface IMaterialsCarPositioningService
    {
        container GetContainer(string id);
        zone GetZone(string id);
        List<LocationQueryDTO> GetLocationQueryDTOList(SearchParameters searchParameters);
        LocationConvergeQueryDTO GetFirstLocationConverge(string zone_id);
        List<LocationConvergeQueryDTO> GetLocationConvergeQuery(SearchParameters searchParameters);
        /// <summary>
        /// Takes the container and the location_converge as entities so both can be written in one
        /// call; UpdateLocationConverge below writes only the latter.
        /// </summary>
        void UpdateLocationConvergeAndContainer(container _container, location_converge _location_converge);
        void UpdateLocationConverge(location_converge _location_converge);
        location_converge GetLocationConverge(string id);
    }
}
