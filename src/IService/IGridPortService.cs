using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 格口服务
    /// </summary>
    public interface IGridPortService
    {

        /// <summary>
        /// Create returns a string, while the separate SaveGridPort returns a SyncResult.
        /// </summary>
        string Create(GridPortEditDTO gridPortModel);

        void Delete(List<string> guids);

        void Edit(GridPortEditDTO gridPortModel);

        List<grid_port> Search(SearchParameters searchParameters);

        grid_port GetGridPortByGuid(string guid);

        /// <summary>
        /// Looks a port up by id together with type, so the id alone does not select the row here.
        /// </summary>
        grid_port GetGridPortByIdAndType(string id, string type);

        void SetGridPort(grid_port gridPort);

        /// <summary>
        /// Two overloads: one takes an already loaded grid_port, the other takes its guid.
        /// </summary>
        void SetGridPort(string guid);
        /// <summary>
        /// 转换格口类型
        /// </summary>
        /// <returns></returns>
        string ConvertGridType();
        /// <summary>
        /// 保存格口
        /// </summary>
        /// <param name="gridPortModel"></param>
        /// <returns></returns>
        SyncResult SaveGridPort(GridPortEditDTO gridPortModel);
        /// <summary>
        /// 释放格口  --批量
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> FreeGridPort(List<string> ids);
        /// <summary>
        /// 释放格口  --单条
        /// </summary>
        /// <param name="id"></param>
        void FreeGridPort(string id);
        /// <summary>
        /// 格口查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<GridPortQueryDTO> SearchGridPortByPage(SearchParameters searchParameters);
        /// <summary>
        /// 按用户 库区授权 过滤查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<GridPortQueryDTO> SearchGridPortsWithUserAreaAuthFilter(SearchParameters searchParameters);
    }
}
