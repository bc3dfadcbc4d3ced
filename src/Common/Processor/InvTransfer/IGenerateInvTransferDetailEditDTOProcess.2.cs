/*
 * Returns inventory transfer detail edit DTOs from one parameterless call.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.InvTransfer
{
    public interface IGenerateInvTransferDetailEditDTOProcess
    {
        List<InvTransferDetailEditDTO> GetProcessData();
    }
}
