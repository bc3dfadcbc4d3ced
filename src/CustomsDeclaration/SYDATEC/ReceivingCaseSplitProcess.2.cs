/*
 * Runs a customized receiving step that first checks a batch of receipt history rows and then
 * hands case-id assignment to a separately supplied generate-data process. SetGenerateDataProcess
 * must be called before Execute, because Execute dereferences that field. Valid rejects a batch
 * whose rows carry more than one key lot.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    class ReceivingCaseSplitProcess : ICustomizeReceivingProcess
    {
        private ISkuPackService packInfo;
        private bool isGenInnerPack;
        private ReceivingGenerateDataProcess generateDataProcess;

        public ReceivingCaseSplitProcess(ISkuPackService packInfo)
        {
            this.packInfo = packInfo;
        }

        public void SetGenerateDataProcess(ReceivingGenerateDataProcess generateDataProcess)
        {
            this.generateDataProcess = generateDataProcess;
        }

        public void Valid(List<receipt_detail_history> data)
        {
            CheckKeyLotsUnique(data);
        }

        private void CheckKeyLotsUnique(List<receipt_detail_history> data)
        {
            // Distinct counts null as its own value, so a null lot mixed with one real lot also
            // throws. An empty list passes because its count is 0, so First is never reached on
            // it.
            if (data.Select(n => n.KEY_LOT).Distinct().Count() > 1)
            {
                throw new BusinessException(string.Format(C.R("该物料[{0}]收货产生多个关键批次,请检查批次模板和入库明细设置"), data.First().SKU_ID));
            }
        }

        public void Execute(List<receipt_detail_history> data)
        {
            generateDataProcess.SetCaseId(data);
        }
    }
}
