/*
 * Records sorting-review scans against packing plan detail rows and recomputes the work status of
 * packing plans and order detail lines. BatchInsert spreads each scanned quantity over the open
 * plan detail rows of the work order. It inserts one actual-detail row per allocation and raises
 * TALLY_QTY on the matching plan rows. CalculationState sums the actual-detail quantities under
 * one plan and sets that plan's status and packer. UpdateOrderDetailTallyStatus rolls plan detail
 * quantities up to each order line. All three read and write through _repo and persist with their
 * own _unitofWork.Commit(true).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service;
using Quantum.FrameWorkCore.ExceptionEx;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class LorrovexService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IService.CustomsDeclaration.ILorrovexService
    {
        #region 全局变量
        /// <summary>
        /// Repository used for every query, update and batch insert below.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;
        /// <summary>
        /// Unit of work committed at the end of each method, so each method's changes persist in
        /// one commit.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext> _unitofWork;

        /// <summary>
        /// Current user; CalculationState stamps its UserID as PACKING_BY whenever a plan has a
        /// non-zero actual quantity.
        /// </summary>
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO _user;
        #endregion


        #region （捆包）分拣复核
        /// <summary>
        /// Scans with a null or empty list do nothing; there is no insert, update or commit.
        /// </summary>
        private void BatchInsert(List<DTO.CustomsDeclaration.LORROVEX.TallyPackingConfirmDTO> SerialNos, string OrderId)
        {
            if (SerialNos != null && SerialNos.Any())
            {
                // Larger scans are allocated first, so they claim open capacity before smaller
                // scans of the same box and SKU.
                SerialNos = SerialNos.OrderByDescending(x => x.SCANNING_QTY).ToList();
                #region   重新查询数据 补充
                // Case, child case and SKU are each filtered as separate sets here, so rows
                // matching unscanned combinations can load; the exact triple is matched per scan
                // below.
                var Query = _repo.GetByQuery<Model.Models.tally_packing_plan_detail>(x => 
                        SerialNos.Select(c=>c.CASE_ID).Distinct().Contains(x.CASE_ID) 
                        && SerialNos.Select(c => c.CHILD_CASE_ID).Distinct().Contains(x.CHILD_CASE_ID) 
                        && SerialNos.Select(c => c.SKU_ID).Distinct().Contains(x.SKU_ID) 
                        && x.WORK_ORDER_ID == OrderId && x.PACKING_QTY > x.TALLY_QTY, true, false);
                var Inserts = new List<Model.Models.tally_packing_actual_detail>();
                #endregion
                foreach (var item in SerialNos)
                {
                    #region 对箱子 和SKU排序
                    // Rows with the least remaining capacity fill first; because TALLY_QTY is
                    // raised in memory below, rows filled by earlier scans drop out of later
                    // matches.
                    var Details = Query.Where(x =>
                           x.CASE_ID == item.CASE_ID
                           && x.CHILD_CASE_ID == item.CHILD_CASE_ID
                           && x.SKU_ID == item.SKU_ID
                           && x.PACKING_QTY - x.TALLY_QTY > 0
                           ).OrderBy(x => x.PACKING_QTY - x.TALLY_QTY).ToList();
                    #endregion
                    #region 分拣复核数据为 空 则抛异常
                    // Throwing here aborts the whole batch before anything is inserted or
                    // committed, e.g. when the scanned box and SKU are already fully tallied.
                    if (Details == null || !Details.Any())
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("该箱号:{0},商品:{1}无需分拣！",item.CASE_ID, item.SKU_ID));
                    }
                    #endregion
                    foreach (var detail in Details)
                    {
                        // Stops once this scan's quantity is fully allocated; leftover rows stay
                        // untouched.
                        if (item.SCANNING_QTY <= 0)
                        {
                            break;
                        }
                        var CanQty = detail.PACKING_QTY - detail.TALLY_QTY;
                        // Allocates the smaller of the scan and the row's remaining capacity; a
                        // scan of 5 over rows with 2 and 4 open gives 2 to the first row, then 3
                        // to the second.
                        decimal? Qty = item.SCANNING_QTY > CanQty ? CanQty : item.SCANNING_QTY;
                        var Data = new Model.Models.tally_packing_actual_detail()
                        {
                            GUID = Guid.NewGuid().ToString("N"),
                            CASE_ID = detail.CASE_ID,
                            CHILD_CASE_ID = detail.CHILD_CASE_ID,
                            CHILD_CASE_TYPE = detail.CHILD_CASE_TYPE,
                            SKU_ID = detail.SKU_ID,
                            SKU_NAME = detail.SKU_NAME,
                            REVIEW_QTY = 0,
                            SERIAL_NO = item.SN_TYPE.Equals("SERIAL_NO") ? item.SN : "",
                            NINE_CODE = item.SN_TYPE.Equals("NINE_CODE") ? item.SN : "",
                            PKG_NO = item.SN_TYPE.Equals("NINE_CODE") ? item.PKG_NO ?? "" : "",
                            PACKING_QTY = Qty,
                            IS_REVIEW = "N",
                            PACKING_PLAN_GUID = detail.PACKING_PLAN_GUID,
                            PACKING_DETAIL_GUID = detail.GUID,
                            ORDER_LINE_ID = detail.ORDER_LINE_ID,
                            WORK_ORDER_ID = detail.WORK_ORDER_ID,
                        };
                        // A non-empty NINE_CODE on the scan overrides the nine code taken from SN
                        // above.
                        if (!string.IsNullOrEmpty(item.NINE_CODE))
                        {
                            Data.NINE_CODE = item.NINE_CODE;
                        }
                        #region 填充默认值
                        this.AutoFillModelData(Data);
                        #endregion
                        Inserts.Add(Data);
                        // Reducing the scan and raising the row's tally keeps later rows and later
                        // scans working from what is left.
                        item.SCANNING_QTY -= Convert.ToDecimal(Qty);
                        detail.TALLY_QTY += Qty;
                    }


                }
                // Every loaded row with a positive tally is written back, including rows this
                // batch did not change.
                foreach (var item in Query)
                {
                    if (item.TALLY_QTY > 0)
                    {
                        #region 补充默认值
                        this.AutoFillModelData(item);
                        #endregion
                        _repo.Update(item);
                    }
                }
                if (Inserts.Any())
                {
                    _repo.BatchInsert(Inserts.ToArray());
                }
                // Updates and inserts are committed together.
                _unitofWork.Commit(true);
            }
        }
        #endregion


        #region 通用方法
        /// <summary>
        /// 更新 装箱计划表和订单表的状态
        /// </summary>
        /// <param name="Plan"></param>
        private void CalculationState(Model.Models.tally_work_packing_plan Plan, bool IsDelete = false)
        {
            #region 需要更新父级箱子
            // Filled only for a parent plan, and then with the plans whose PARENT_CASE_ID is this
            // case, i.e. its child plans.
            var ParentQuery = new List<Model.Models.tally_work_packing_plan>();
            decimal ActualQty = 0m;

            List<string> guids = new List<string>();
            // A parent plan counts actual details of its child plans plus details placed directly
            // in the case without a child case; a child plan counts only its own GUID.
            if (Plan.IS_CHILD_CASE_ID == "N")
            {
                var tally_work_packing_plans = _repo.GetByQuery< Model.Models.tally_work_packing_plan>(x => x.PARENT_CASE_ID == Plan.CASE_ID);
                if (tally_work_packing_plans != null && tally_work_packing_plans.Any())
                {
                    guids = tally_work_packing_plans.Select(x => x.GUID).ToList();
                }
                var tally_packing_plan_details = _repo.GetByQuery< Model.Models.tally_packing_plan_detail>(x =>x.CASE_ID == Plan.CASE_ID && string.IsNullOrEmpty(x.CHILD_CASE_ID));
                if (tally_packing_plan_details != null && tally_packing_plan_details.Any())
                {
                    guids.AddRange(tally_packing_plan_details.Select(x => x.PACKING_PLAN_GUID).ToList());
                }
                ParentQuery = tally_work_packing_plans;
            }
            else
            {
                guids.Add(Plan.GUID);
            }
            #endregion
            var Details = _repo.GetByQuery<Model.Models.tally_packing_actual_detail>(x => guids.Contains(x.PACKING_PLAN_GUID));
            if (Details != null && Details.Any())
            {
                // Sum over PACKING_QTY of every actual detail under the collected plan GUIDs.
                ActualQty = Convert.ToDecimal(Details.Sum(x => x.PACKING_QTY));
                Plan.ACTUAL_QTY = ActualQty;
                if (ActualQty == 0)
                {
                    Plan.WORK_STATUS = DTO.Enum.TallyWorkStatus.New;
                    Plan.PACKING_BY = null;
                    Plan.PACKING_DATE = null;
                }
                else
                {
                    // With PLAN_QTY 10, an actual of 6 gives PartTally and an actual of 10 gives
                    // Tally.
                    Plan.WORK_STATUS = Plan.PLAN_QTY > Plan.ACTUAL_QTY ? DTO.Enum.TallyWorkStatus.PartTally : DTO.Enum.TallyWorkStatus.Tally;
                    Plan.PACKING_BY = _user.UserID;
                    Plan.PACKING_DATE = DateTime.Now;
                }
            }
            else
            {
                Plan.ACTUAL_QTY = ActualQty;
                Plan.WORK_STATUS = DTO.Enum.TallyWorkStatus.New;
                Plan.PACKING_BY = null;
                Plan.PACKING_DATE = null;
            }
            if (ParentQuery.Any())
            {
                // A fully tallied parent is held at PartTally while any child plan has IS_PACKING
                // of "N" or empty.
                if (Plan.WORK_STATUS == DTO.Enum.TallyWorkStatus.Tally)
                {
                    var IsTally = ParentQuery.FirstOrDefault(x => x.IS_PACKING == "N" || string.IsNullOrEmpty(x.IS_PACKING));
                    if (IsTally != null)
                    {
                        Plan.WORK_STATUS = DTO.Enum.TallyWorkStatus.PartTally;
                    }
                }

            }
            // On delete the plan is also marked as not packed.
            if (IsDelete)
            {
                Plan.IS_PACKING = "N";
            }
            _repo.Update(Plan);
            _unitofWork.Commit(true);
        }
        /// <summary>
        /// 更新订单明细的理货状态
        /// </summary>
        /// <param name="OrderId"></param>
        private void UpdateOrderDetailTallyStatus(string OrderId)
        {
            var OrderDetails = _repo.GetQueryableByQuery<Model.Models.tally_work_order_detail>(x => x.WORK_ORDER_ID == OrderId, false);
            var Details = _repo.GetByQuery< Model.Models.tally_packing_plan_detail>(x => x.WORK_ORDER_ID == OrderId);
            var PackingPlans = _repo.GetByQuery< Model.Models.tally_work_packing_plan>(x => x.WORK_ORDER_ID == OrderId);
            foreach (var item in OrderDetails)
            {
                // Order lines with no plan detail rows are skipped and keep their status.
                var LineDetails = Details.Where(x => x.ORDER_LINE_ID == item.LINE_ID);
                if (LineDetails != null && LineDetails.Any())
                {
                    var PackingQty = LineDetails.Sum(x => x.PACKING_QTY);
                    var TallyQty = LineDetails.Sum(x => x.TALLY_QTY);
                    // Nothing tallied yet: the status follows ordering progress, Order when
                    // COMPLETE_PACKING_QTY equals ORDER_QTY, else New or PartOrder by
                    // CAN_PACKING_QTY.
                    if (TallyQty == 0)
                    {
                        if (item.ORDER_QTY == item.COMPLETE_PACKING_QTY)
                        {
                            item.WORK_STATUS = DTO.Enum.TallyWorkStatus.Order;
                        }
                        else
                        {
                            item.WORK_STATUS = item.CAN_PACKING_QTY == 0 ? DTO.Enum.TallyWorkStatus.New : DTO.Enum.TallyWorkStatus.PartOrder;
                        }
                    }
                    else if (PackingQty > TallyQty)
                    {
                        item.WORK_STATUS = DTO.Enum.TallyWorkStatus.PartTally;
                    }
                    else
                    {
                        // All planned quantity is tallied but less was planned than ordered; with
                        // ORDER_QTY 10 and 8 planned and tallied, the line stays PartTally.
                        if (PackingQty < item.ORDER_QTY)
                        {
                            item.WORK_STATUS = DTO.Enum.TallyWorkStatus.PartTally;
                        }
                        else
                        {
                            item.WORK_STATUS = DTO.Enum.TallyWorkStatus.Tally;
                            var spuIds = LineDetails.Select(c=>c.CASE_ID).Distinct().ToList();
                            // A fully tallied line is downgraded when any non-child plan for its
                            // cases still has New status.
                            var IsScanjiban = PackingPlans.Any(c=>spuIds.Contains(c.CASE_ID) && c.IS_CHILD_CASE_ID != "Y" && c.WORK_STATUS == DTO.Enum.CommonStatus.New);

                            if (IsScanjiban)
                            {
                                item.WORK_STATUS = DTO.Enum.TallyWorkStatus.PartTally;
                            }
                        }
                    }
                    this.AutoFillModelData(item);
                    _repo.Update(item);
                }
            }
            _unitofWork.Commit(true);
        }
        #endregion
    }
}
