/*
 * Builds stock transfers from a rule line's result rows towards a target lot.
 * CommonMethod.SetValue fills the target lot DTO with the line's PROCESS_FIELD and
 * PROCESS_FIELD_VALUE. The rows are split by owner, and each owner gets its own transfer,
 * generated from its rows and saved through Create and CreateDetails.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Processor.Process
{
	public class ProcessInvTransfer : ProcessInvBase
	{
		private readonly InvTransferServiceNew invTransferService;

		public ProcessInvTransfer(CrudRepositoryBase repo, InvTransferServiceNew invTransferService) : base(repo)
		{
			this.invTransferService = invTransferService;
		}

		protected override void Process(List<early_warning_result_inv> processData)
		{
			LotAttributeDTO toLot = GetToLot();

			// Example: rows for owners A, A and B give two groups and so two transfers, A's built
			// from two rows.
			var processGroup = processData.GroupBy(x => x.OWNER_ID);
			foreach (var group in processGroup)
			{
				InvTransferDTO searchDTO = new InvTransferDTO()
				{
					ownerId = group.Key,
				};

				List<vinventory> inventorys = WmsAutoMapper.Mapper.Map<List<vinventory>>(group);

				var tuple = invTransferService.GenerateByInvs(searchDTO, inventorys, null, toLot);
				this.invTransferService.Create(tuple.Item1);
				this.invTransferService.CreateDetails(tuple.Item2);
			}
		}

		private LotAttributeDTO GetToLot()
		{
			LotAttributeDTO toLot = new LotAttributeDTO();
			CommonMethod.SetValue(toLot, RuleDetail.PROCESS_FIELD, RuleDetail.PROCESS_FIELD_VALUE);

			return toLot;
		}
	}
}
