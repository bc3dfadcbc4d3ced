/*
 * Prepares a putaway of a given quantity from selected receipt lines to one location. Exceute
 * loads the receipt's putaway details for the chosen line ids and the target location. It then
 * checks that details exist, that the quantity is positive and within what is still open, and that
 * the location exists. GetProcessData splits the quantity over the details in list order, so
 * Exceute must run first to load and check them.
 */
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TALNEDOR
{
    public class PutawayGenerateDataAndPreProcess : ICommandProcessor, IGeneratePutawayDetailProcessExtra
    {
        private decimal putawayQty;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private string receiptId;
        private string loc;
        private location location;

        public void Init(string receiptId, List<decimal> LineIds, decimal putawayQty,string loc)
        {
            this.receiptId = receiptId;
            this.lineIds = LineIds;
            this.putawayQty = putawayQty;
            this.loc = loc;
        }

        private List<decimal> lineIds;
        Quantum.Framework.IWmsWorkContext unity;
        CacheReceiptRelatedData relatedData;

        public PutawayGenerateDataAndPreProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            this.relatedData = unity.Resolve<CacheReceiptRelatedData>();
        }
        List<putaway_detail> details;

        public void Exceute()

        {
            SetRelateDate();
            Validation();
        }

        public Dictionary<putaway_detail, decimal> GetProcessData()
        {
            var result = new Dictionary<putaway_detail, decimal>();
            // The split is greedy, in list order. Each detail takes at most its open quantity,
            // RECEIVED_QTY minus PUTAWAY_QTY with nulls counted as 0, and details with nothing
            // open get no entry. For 10 spread over details with 4, 0 and 8 open, the first gets 4
            // and the third gets 6.
            decimal leftQty = this.putawayQty;
            foreach (var detail in details)
            {
                decimal thisdefaultqty = (detail.RECEIVED_QTY ?? 0) - (detail.PUTAWAY_QTY ?? 0);
                if (thisdefaultqty <= 0)
                {
                    continue;
                }
                // When the rest fits in this detail, all of it goes here; otherwise the detail is
                // filled and the remainder moves on to the next one.
                if (leftQty <= thisdefaultqty)
                {
                    result.Add(detail, leftQty);
                    leftQty = 0;
                }
                else
                {
                    result.Add(detail, thisdefaultqty);
                    leftQty = leftQty - thisdefaultqty;
                }
                // After CheckPutawayQty has passed, the quantity is at most the open total, so the
                // remainder reaches zero before the details run out.
                if (leftQty == 0) break;
            }
            return result;
        }


        public void SetRelateDate()
        {
            relatedData.Register(receiptId);
            details = relatedData.GetPutawayDetails(lineIds);
            location = repo.Get<location>(a => a.LOC == loc);
        }

        private void Validation()
        {
            CheckHasDetails();
            // Because the checks run in this order, an empty selection is reported before any
            // quantity or location error.
            CheckPutawayQty();
            CheckLoc();
        }

        private void CheckLoc()
        {
            if (location == null)
            {
                throw new BusinessException("未查询到货位:" + loc + "信息");
            }
        }

        private void CheckHasDetails()
        {
            if (!details.Any())
            {
                throw new BusinessException(C.R("未查询到上架明细"));
            }
        }

   

        private void CheckPutawayQty()
        {
            if (putawayQty <= 0)
            {
                throw new BusinessException(C.R("上架数量必须大于0"));
            }
            // Each null quantity counts as 0 here, as GetProcessData does, so the cap
            // matches what GetProcessData can spread.
            if (putawayQty > details.Sum(a => (a.RECEIVED_QTY ?? 0) - (a.PUTAWAY_QTY ?? 0)))
            {
                throw new BusinessException(C.R("上架数量大于可上架数量"));
            }
        }

    }
}
