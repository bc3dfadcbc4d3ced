/*
 * Moves a pallet's serial-number records to a new pallet. Init loads the inv_serial rows of the
 * old LPN, and Exceute rewrites them and commits through the unit of work.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.LF
{
    public class InvSerialAdditionalProcess : IAdditionProcessor<string>
    {
        IWmsWorkContext _unity;
        CrudRepositoryBase _repo;
        UnitOfWork<scmwmsContext> _unitofWork;

        public InvSerialAdditionalProcess(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }

        List<inv_serial> serialList;
        public void Init(string lpnId)
        {
            serialList = _repo.GetByQuery<inv_serial>(x => x.LPN_ID == lpnId, true);
        }

        public void Exceute(string newLpnId)
        {
            // Returns when the loaded list is empty; a blank newLpnId alone does not stop the
            // update.
            if ((string.IsNullOrWhiteSpace(newLpnId) && serialList == null) || !serialList.Any())
            {
                return;
            }
            serialList.ForEach(x =>
            {
                // The old LPN is saved into SERIAL_UDF4 before LPN_ID is overwritten, so this
                // order must be kept.
                x.SERIAL_UDF4 = x.LPN_ID;
                x.LPN_ID = newLpnId;
                x.AutoFillModelData(_unity, true, true);
            });
            _unitofWork.Commit(true);
        }
    }
}
