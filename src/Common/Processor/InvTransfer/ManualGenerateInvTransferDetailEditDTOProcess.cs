/*
 * Turns one manually entered transfer detail into a single-item list of InvTransferDetailEditDTO.
 * The input is copied onto the result several times with different field prefixes. The calls run
 * in order, so a later copy can overwrite fields that an earlier one wrote.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.InvTransfer
{
    public class ManualGenerateInvTransferDetailEditDTOProcess: IGenerateInvTransferDetailEditDTOProcess
    {
        private ManuaInventoryTransferDetailEditDTO _detail;

        public void Init(ManuaInventoryTransferDetailEditDTO detail)
        {
            _detail = detail;
        }
        public List<InvTransferDetailEditDTO> GetProcessData()
        {
            InvTransferDetailEditDTO result = new InvTransferDetailEditDTO();
            result.Extend(_detail);
            result.Extend(_detail, "FROM_");
            // Fills the TO_ fields of the result from the FROM_ fields of the input.
            result.Extend(_detail, "TO_", sourcePrefix:"FROM_");
            // Runs last, so the TO_ mapping it performs takes effect after the Extend copies.
            CommonMethod.MapData<ManuaInventoryTransferDetailEditDTO, InvTransferDetailEditDTO>(_detail, result, null,
                "TO_", false, false, true, false);
            return new List<InvTransferDetailEditDTO>() {result};
        }

    }
}
