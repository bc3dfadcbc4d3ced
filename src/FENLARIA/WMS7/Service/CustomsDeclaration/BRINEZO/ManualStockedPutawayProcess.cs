/*
 * Turns putaway details into putaway tasks and confirms tasks. AutoGeneratePutawayTask asks
 * PutawayProcessor for one suggested location per detail, groups the details by that location into
 * a single CreateTasks call, then stamps each task with the putaway rule of a detail from the same
 * receipt. PutawayConfirm hands each key's task list in _putawayDetaildic to the processor, and
 * does nothing when that map is null or empty.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Processor;
namespace FENLARIA.WMS7.Service.CustomsDeclaration.BRINEZO
{
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Log;
    using FENLARIA.WMS7.DTO.Api;
    using FENLARIA.WMS7.Model.Models;
    using FENLARIA.WMS7.Service.Common.Processor;

    public class ManualStockedPutawayProcess
    {
        private readonly IWmsWorkContext _unity;
        private readonly CrudRepositoryBase _repo;
        private readonly PutawayProcessor _putawayProcessor;

        public ManualStockedPutawayProcess(IWmsWorkContext unity)
        {
            this._unity = unity;
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._putawayProcessor = unity.Resolve<PutawayProcessor>();
        }
        private Dictionary<receipt_detail_history, decimal> _receiptHistoryDic;
        private Dictionary<string, List<putaway_task_detail>> _putawayDetaildic;

        public void SetProcessData(Dictionary<receipt_detail_history, decimal> receiptHistoryDic)
        {
            _receiptHistoryDic = receiptHistoryDic;
        }


        public List<putaway_task_detail> AutoGeneratePutawayTask(List<putaway_detail> putawayDetailList, string receiptId)
        {
            var datas = new Dictionary<putaway_detail, SuggectLocResponseDTO>();

            foreach (var pd in putawayDetailList)
            {
                // One location is requested; an empty or null suggestion aborts the whole batch,
                // naming receipt, line and transaction id.
                var suggestdata = _putawayProcessor.GetSuggestLocs(pd, new SuggestLocOptions { SuggestLocQty = 1 });
                if (suggestdata == null || !suggestdata.LocIds.Any())
                {
                    throw new BusinessException("上架明细：" + pd.RECEIPT_ID + "," + pd.LINE_ID + "获取建议货位为空," + LogEx.GetTransactionId());
                }
                // Dictionary.Add throws if the same detail appears twice in the input.
                datas.Add(pd, suggestdata);
            }

            var resultList = _putawayProcessor.CreateTasks(
                datas.GroupBy(g => g.Value.LocIds.First()).ToDictionary(k => k.Select(s => s.Key).ToList(), v => v.Key), receiptId);
            resultList.ForEach(f => {
                // The rule comes from the first detail with the task's receipt id; First throws if
                // none matches.
                var ruleDetail = datas.First(d => d.Key.RECEIPT_ID == f.RECEIPT_ID).Value.RuleDetail;
                f.PUTAWAY_RULE_ID = ruleDetail.PUTAWAY_RULE_ID;
                f.PUTAWAY_RULE_LINE_ID = ruleDetail.LINE_ID;
            });

            return resultList;
        }


        public void PutawayConfirm()
        {
            if (_putawayDetaildic != null && _putawayDetaildic.Any())
            {
                foreach (var item in _putawayDetaildic)
                {
                    // Each key's data is set on the processor before its tasks are confirmed, so
                    // the calls stay paired in this order.
                    _putawayProcessor.SetProcessData(item.Key, false);
                    _putawayProcessor.PutawayConfirm(item.Value);
                }
            }
        }
    }
}
