/*
 * Declares container master-data operations plus a read-only container property named Order;
 * saving returns a string, while deletion returns a bool.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface IContainerService
    {
        container Order { get; }

        /// <summary>
        /// Deletion takes a list of object arrays, so each key can hold several values rather than
        /// one id string.
        /// </summary>
        bool DeleteContainerById(List<object[]> ContainerIDs);
        ContainerEditDTO GetContainerEditDTOById(string ContainerId);
        /// <summary>
        /// 按主键获取容器查询数据
        /// </summary>
        /// <param name="ContainerId">容器标识</param>
        /// <returns></returns>
        ContainerQueryDTO GetContainerQueryDTOById(string ContainerId);
        List<ContainerQueryDTO> GetContainerQueryDTOByParam(SearchParameters seachParameters);
        string SaveContainer(ContainerEditDTO ContainerDto);
    }
}
