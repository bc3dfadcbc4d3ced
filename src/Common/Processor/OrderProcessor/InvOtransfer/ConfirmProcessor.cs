/*
 * Drives the confirm step of an outbound transfer order. Pick rows are grouped by order line into
 * a map from each line to its picks. That map is handed, line by line, to a detail-level confirm
 * processor that either executes or cancels the confirmation. The map must be filled through
 * SetProcessData before Processor or CancelProcessor runs, because Data and both run methods read
 * it. ProcessFlow then stamps this step's workflow row with its start date, end date and executor.
 */
using Quantum.Applications;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.DetailProcessor.InvOtransfer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor.InvOtransfer
{
    /// <summary>
    /// 确认处理器
    /// </summary>
    public class ConfirmProcessor : InvOtransferFlowAbstratorProcessor
    {
        /// <summary>
        /// 订单行定义
        /// </summary>
        private DetailProcessor.InvOtransfer.ConfirmProcessor detailProcessor = new DetailProcessor.InvOtransfer.ConfirmProcessor();

        /// <summary>
        /// 处理数据
        /// </summary>
        private Dictionary<inv_otransfer_detail, List<inv_otransfer_opick_detail>> processData;

        /// <summary>
        /// 订单详细
        /// </summary>
        private List<inv_otransfer_detail> details;

        public ConfirmProcessor()
        {
        }

        public ConfirmProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            detailProcessor = new DetailProcessor.InvOtransfer.ConfirmProcessor(unity);
        }

        public override int Step => InvOtransferStatus.Confirmed;

        public string Description => "确认".R();

        /// <summary>
        /// Only stores the lines and does not fill the pick map, so Data and the run methods still
        /// need one of the other overloads.
        /// </summary>
        public void SetProcessData(List<inv_otransfer_detail> processData)
        {
            this.details = processData;
        }

        /// <summary>
        /// 要处理的拣货数据
        /// </summary>
        public List<inv_otransfer_opick_detail> Data { get => processData.SelectMany(n => n.Value).ToList(); }

        protected override void Reset()
        {
            base.Reset();
        }

        protected void ClearProcessData()
        {
            // After this, Data and the run methods need the map set again.
            this.processData = null;
        }

        /// <summary>
        /// 获取拣货
        /// </summary>
        /// <param name="detailsFilter"></param>
        /// <returns></returns>
        private List<inv_otransfer_opick_detail> GetPicks(Expression<Func<inv_otransfer_opick_detail, bool>> detailsFilter)
        {
            // The query is scoped to the current order first, so the caller's filter only narrows
            // that order's picks.
            return repo.GetQueryableByQuery<inv_otransfer_opick_detail>(x => x.OTRANSFER_ID == this.Order.OTRANSFER_ID).Where(detailsFilter).ToList();
        }

        private List<inv_otransfer_detail> GetDetails(ICollection<decimal> lineIds)
        {
            // Lines already loaded in RelatedData are used before a repository query; the query
            // form waits on the async result.
            if (RelatedData != null)
            {
                return RelatedData.GetDetails().Where(n => lineIds.Contains(n.LINE_ID)).ToList();
            }
            return repo.GetByQueryAsync<inv_otransfer_detail>(n => n.OTRANSFER_ID == this.Order.OTRANSFER_ID && lineIds.Contains(n.LINE_ID)).Result;
        }

        private Dictionary<inv_otransfer_detail, List<inv_otransfer_opick_detail>> GenerateProcessData(List<inv_otransfer_opick_detail> processData)
        {
            Dictionary<inv_otransfer_detail, List<inv_otransfer_opick_detail>> processKey = new Dictionary<inv_otransfer_detail, List<inv_otransfer_opick_detail>>();
            // Null or empty pick input yields an empty map, so the run loops do nothing.
            if (processData != null && processData.Count > 0)
            {
                var grounpRes = processData.OrderBy(o => o.LINE_ID).GroupBy(n => n.LINE_ID);
                var lineIds = grounpRes.Select(n => n.Key).ToList();
                details = GetDetails(lineIds);
                foreach (var res in grounpRes)
                {
                    var detail = details.FirstOrDefault(n => n.LINE_ID == res.Key);
                    // Picks whose line is not found are dropped from the map without error.
                    if (detail != null)
                    {
                        processKey.Add(detail, res.ToList());
                    }
                }
            }
            return processKey;
        }

        public void SetProcessData(List<inv_otransfer_opick_detail> pickDatas)
        {
            this.SetProcessData(GenerateProcessData(pickDatas));
        }

        public void SetProcessData(Dictionary<inv_otransfer_detail, List<inv_otransfer_opick_detail>> processData)
        {
            this.processData = processData;
        }

        /// <summary>
        /// 执行
        /// </summary>
        protected override void Processor()
        {
            #region 获取处理对象 该步骤不可缺少

            var lotIds = Data.Select(n => n.LOT).Distinct().ToList();

            // Only source lot attributes are loaded here, and the target list is passed as null,
            // unlike the cancel path.
            detailProcessor.SetLotAttribute(repo.GetByIDs<lot_attribute>(n => n.LOT, lotIds), null);

            detailProcessor.SetRelatedData(RelatedData);
            #endregion
            #region 逐条处理
            foreach (var processKey in processData)
            {
                // The shared detail processor is pointed at each line and its picks before Exceute
                // runs for that line.
                detailProcessor.SetProcessData(processKey.Key, inventoryExecuteType);
                detailProcessor.SetPickDetails(processKey.Value);
                detailProcessor.Exceute();
                // Null OTRANSFER_QTY values are skipped by Sum, so picks of 3, null and 2 add 5 to
                // totalQty.
                totalQty += processKey.Value.Sum(s => s.OTRANSFER_QTY) ?? 0;
            }
            #endregion
        }

        protected override void CancelProcessor()
        {
            #region 获取处理对象 该步骤不可缺少
            var lotIds = Data.Select(n => n.LOT).Distinct().ToList();
            var toLotIds = Data.Select(n => n.TO_LOT).Distinct().ToList();
            // Union keeps one copy of a lot that is both source and target, so a single attribute
            // query covers both.
            var allLotId = lotIds.Union(toLotIds).ToList();
            var locIds = Data.Select(n => n.TO_LOC).Distinct().ToList();
            var allLotAttributes = repo.GetByIDs<lot_attribute>(n => n.LOT, allLotId);
            // Inventory lots are looked up for source lots only.
            var invlots = repo.GetByQuery<inv_lot>(n => lotIds.Contains(n.LOT));
            var locations = repo.GetByIDs<location>(n => n.LOC, locIds);

            // The single result set is split back into source and target lists by membership; a
            // lot in both sets appears in both lists.
            detailProcessor.SetLotAttribute(allLotAttributes.Where(w => lotIds.Contains(w.LOT)).ToList(), allLotAttributes.Where(w => toLotIds.Contains(w.LOT)).ToList());
            detailProcessor.SetRelatedData(RelatedData);
            detailProcessor.SetInvLots(invlots);
            detailProcessor.SetLoctions(locations);

            // The unit-of-work wrap is enabled here only, on the cancel path; the execute path
            // does not call this.
            detailProcessor.EnableUnitOfWorkWrap();

            #endregion

            #region 逐条处理
            foreach (var processKey in processData)
            {
                detailProcessor.SetProcessData(processKey.Key, inventoryExecuteType);
                detailProcessor.SetPickDetails(processKey.Value);
                detailProcessor.Cancel();
                totalQty += processKey.Value.Sum(s => s.OTRANSFER_QTY) ?? 0;
            }
            #endregion
        }

        #region 工作流设定
        /// <summary>
        /// 工作流设定
        /// </summary>
        protected override void ProcessFlow()
        {
            // This step's workflow row (its STATUS is Step, as Process finds it).
            var currentStatus = AllProcesses.First(n => n.STATUS == Step);
            if (currentStatus.EXECUTE_B_DATE == null)
            {
                // The start date is set on the first run and kept on later runs.
                currentStatus.EXECUTE_B_DATE = DateTime.Now;
            }
            var allDetails = RelatedData.GetDetails();
            // This local sum covers all order lines and is separate from the field accumulated by
            // the run methods.
            var totalQty = allDetails.Sum(n => n.OTRANSFER_QTY);
            // The end date is stamped only when confirmed quantities match ordered ones in total:
            // lines of 10 and 5 with confirmed 10 and 5 give 15 = 15, while confirmed 10 and 4
            // leaves it unset.
            if (allDetails.Sum(n => n.OTRANSFER_CONFIRM_QTY) == totalQty)
            {
                if (currentStatus.EXECUTE_E_DATE == null)
                {
                    currentStatus.EXECUTE_E_DATE = DateTime.Now;
                }
            }
            // The executor is overwritten on every run, unlike the two dates.
            currentStatus.EXECUTE_BY = loginUser.UserID;
            CommonMethod.AutoFillModelData(currentStatus, unity, true);
        }
        #endregion
    }
}
