/*
 * Puts stock on hold for the result rows of a rule line: each row is mapped to an InvHoldEditDTO,
 * and the whole batch goes to IInvHoldService.Hold in one call.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Processor.Process
{
	public class ProcessInvHold : ProcessInvBase
	{
		private readonly IInvHoldService invHoldService;

		public ProcessInvHold(CrudRepositoryBase repo, IInvHoldService invHoldService):base(repo)
		{
			this.invHoldService = invHoldService;
		}

		protected override void Process(List<early_warning_result_inv> processData)
		{
			List<InvHoldEditDTO> dtos = processData.Select(n =>
			{
				InvHoldEditDTO dto = WmsAutoMapper.Mapper.Map<InvHoldEditDTO>(n);
				// The hold covers the row's full available quantity, whatever the mapping set.
				dto.HOLD_QTY = n.AVAILABLE_QTY;
				return dto;
			}).ToList();

			invHoldService.Hold(dtos);
		}
	}
}
