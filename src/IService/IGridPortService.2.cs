/*
 * Declares grid port create, edit, delete, freeing and lookup by guid or by id and type. Search
 * returns grid_port entities, while the paged search and the user-area-auth-filtered search return
 * query DTOs.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface IGridPortService
    {
        string Create(GridPortEditDTO gridPortModel);
        void Delete(List<string> guids);
        void Edit(GridPortEditDTO gridPortModel);
        List<grid_port> Search(SearchParameters searchParameters);
        grid_port GetGridPortByGuid(string guid);
		grid_port GetGridPortByIdAndType(string id, string type);
		#region IWmsIvasInvokeProxy 那边调WMS的WebForm的方法
		/// <summary>
		/// SetGridPort is overloaded to take either a grid_port entity or its guid.
		/// </summary>
		void SetGridPort(grid_port gridPort);
        void SetGridPort(string guid);
        string ConvertGridType();
		#endregion

		SyncResult SaveGridPort(GridPortEditDTO gridPortModel);

        /// <summary>
        /// FreeGridPort takes a list of ids and returns a SyncResult list; the overload below takes
        /// a single id and returns nothing.
        /// </summary>
        List<SyncResult> FreeGridPort(List<string> ids);

        void FreeGridPort(string id);

        List<GridPortQueryDTO> SearchGridPortByPage(SearchParameters searchParameters);
        List<GridPortQueryDTO> SearchGridPortsWithUserAreaAuthFilter(SearchParameters searchParameters);
    }
}
