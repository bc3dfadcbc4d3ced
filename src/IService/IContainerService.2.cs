/*
 * Declares container members that fetch one record as an edit DTO or a query DTO by string id,
 * search into query DTO rows, save an edit DTO and return a string, and delete by key.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    //收货容器
    public interface IContainerService
    {

        /// <summary>
        /// Order is a get-only property of the entity type container, so callers can read it but
        /// cannot assign it through this interface.
        /// </summary>
        container Order { get; }
      
        /// <summary>
        /// Each element of ContainerIDs is an object array rather than a single string, so one key
        /// can carry several values.
        /// </summary>
        bool DeleteContainerById(List<object[]> ContainerIDs);

        ContainerEditDTO GetContainerEditDTOById(string ContainerId);

        ContainerQueryDTO GetContainerQueryDTOById(string ContainerId);

        List<ContainerQueryDTO> GetContainerQueryDTOByParam(SearchParameters seachParameters);
        string SaveContainer(ContainerEditDTO ContainerDto);

    }
}
