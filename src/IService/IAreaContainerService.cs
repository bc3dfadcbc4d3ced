/*
 * Declares listing, saving, updating, deleting and single lookup of area containers through query
 * and edit DTOs.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IAreaContainerService
    {
        /// <summary>
        /// Builds query DTOs from search parameters, while Save and Update hand back edit DTOs.
        /// </summary>
        List<AreaContainerQueryDTO> GetQueryModeList(SearchParameters searchParameters);
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="editDTO"></param>
        /// <returns></returns>
        AreaContainerEditDTO Save(AreaContainerEditDTO editDTO);

        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="editDTO"></param>
        /// <returns></returns>
        AreaContainerEditDTO Update(AreaContainerEditDTO editDTO);

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        bool Delete(List<string> ids);

        /// <summary>
        /// Fetches one edit DTO by a string id, the same id type that Delete takes in a list.
        /// </summary>
        AreaContainerEditDTO GetAreaContainerByID(string id);
    }
}
