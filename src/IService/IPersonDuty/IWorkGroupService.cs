/*
 * Declares create, delete, update, search and edit-DTO fetch operations for work-group records.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.Service.IService.IPersonDuty
{
	public interface IWorkGroupService
	{
		string Created(WorkGroupEditDTO eidtDto);

		/// <summary>
		/// Takes a list of ids, so several groups are removed in one call.
		/// </summary>
		void Delete(List<string> ids);

		void Update(WorkGroupEditDTO eidtDto);

		 List<WorkGroupQueryDTO> Search(SearchParameters search);

		WorkGroupEditDTO GetEditDTO (string id);
	}
}
