/*
 * Marks a received LPN's putaway in two steps: Init records the LPN id, the receipt detail history
 * rows and two values, and loads the lpn row by id. Exceute then flags every history row and
 * copies the two values onto that row. Init has to run first, because Exceute reads the fields it
 * fills; nothing is saved here, the changes stay on the loaded objects.
 */
using Quantum.Framework;
using Quantum.Framework.BaseApp;
using Quantum.Framework.Core.CommonModels;
using Quantum.Framework.Core.Unity;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    public class ReceiptPutawayAdditionProcess : ICommandProcessor
    {
        private IWorkContext _unity;
        private CrudRepositoryBase repo;

        public ReceiptPutawayAdditionProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            this._unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }
        private List<receipt_detail_history> rdhList;
        private string lpnId;
        private lpn lpnData;
        private string udf7;
        private string udf8;

        public void Init(string _lpnId, List<receipt_detail_history> _rdhList, string _udf7, string _udf8)
        {
            this.lpnId = _lpnId;
            this.rdhList = _rdhList;
            this.udf7 = _udf7;
            this.udf8 = _udf8;

            // The row is fetched here rather than in Exceute, so a later Exceute only edits the
            // object loaded at this point.
            this.lpnData = this.repo.GetByID<lpn>(this.lpnId);
        }

        public void Exceute()
        {
            // Every row in the list gets RDH_UDF9 set, including rows already flagged; an empty
            // list changes nothing.
            this.rdhList.ForEach(x => x.RDH_UDF9 = Constant.Y);
            this.lpnData.LPN_UDF7 = udf7;
            this.lpnData.LPN_UDF8 = udf8;
        }
    }
}
