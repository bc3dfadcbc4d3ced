/*
 * Declares create, delete, update, search and edit-DTO fetch operations for platform records.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.Service.IService.IPersonDuty
{
	public interface IPlatformService
	{
		string Created(PlatformEditDTO eidtDto);

		void Delete(List<string> ids);

		void Update(PlatformEditDTO eidtDto);

		 List<PlatformQueryDTO> Search(SearchParameters search);

		/// <summary>
		/// Looks up a record by platform id and returns the edit DTO.
		/// </summary>
		PlatformEditDTO GetEditDTO (string platformId);
	}
}
