/*
 * Reverses the arrival quantity recorded on one equipment line of a receipt. Init registers the
 * receipt with the related-data cache and takes its detail lines and process list. Exceute then
 * checks the header, the details, the equipment line, the arrival step and the cancellable
 * quantity before changing anything. The equipment line's arrived quantity is taken back from the
 * receipt detail lines with the same SKU, and whatever cannot be taken back stays on the equipment
 * line. Detail statuses are recomputed, then the header total and status, and everything is
 * committed once at the end.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.Log;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public partial class CancelArrivalGatherProcess : AppServiceBase
    {   
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork; 
        protected CrudRepositoryBase repo;
        private CacheReceiptRelatedData relatedData;
        private string receiptid;
        private decimal lineid;
        private List<receipt_detail> details;
        private receipt order;
        /// <summary>
        /// Filled on first read of EquipmentDetail, which CheckEquimentDetailExist triggers; the
        /// later steps read this field directly, so they depend on that check running first.
        /// </summary>
        private receipt_equipment_detail equipmentdetail;
        private receipt_process process;
        private List<receipt_process_list> allOrderProcess;

        public CancelArrivalGatherProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = unity.Resolve<CacheReceiptRelatedData>();
        }

        /// <summary>
        /// Must be called before Exceute. Reset drops the header and equipment line cached by an
        /// earlier run, so one instance can be reused for another receipt or line. Register runs
        /// before the Get calls so that they return data for this receipt.
        /// </summary>
        public void Init(string receiptid,decimal lineid)
        {
            Reset();
            this.receiptid = receiptid;
            this.lineid = lineid;
            relatedData.Register(receiptid);
            details = relatedData.GetDetails();
            process = relatedData.GetOrderProcess();
            allOrderProcess = relatedData.GetAllProcess();
        }

        private void Reset()
        {
            details = null;
            order = null;
            equipmentdetail = null;
            process = null;
            allOrderProcess = null;
        }

        /// <summary>
        /// All checks run before any quantity changes. GenerateReceiptDetails must come before
        /// HandleEquipmentDetail, which decides from the quantity left over, and before
        /// UpdateReceiptDetail, which rates statuses from the reduced quantities.
        /// </summary>
        public void Exceute()
        {
            CheckOrderExist();
            CheckOrderDetailsExist();
            CheckEquimentDetailExist();
            CheckOrderProcess();
            CheckArrivalQty();
            GenerateReceiptDetails();
            HandleEquipmentDetail();
            UpdateReceiptDetail();
            UpdateReceipt();
        }

        private void UpdateReceiptDetail()
        {
            //如果此货品在订单明细中不存在，则不再修改到货量
            List<receipt_detail> toBeMergedTarget = details
                    .Where(a => a.SKU_ID == equipmentdetail.SKU_ID)
                    .ToList();
            foreach (receipt_detail target in toBeMergedTarget)
            {
                // Only lines not yet past Arrival are re-rated; later lines keep their status but
                // are still written back. Example: expected 10 and arrived 4 gives PartArrival,
                // arrived 10 gives Arrival, arrived 0 gives New, and arrived 12 matches no case
                // and keeps the current status.
                if (target.RECEIPT_STATUS_SC <= ReceiptStatus.Arrival)
                {
                    if ((target.EXPECTED_QTY > target.ARRIVED_QTY.GetValueOrDefault()) && 
                        target.ARRIVED_QTY > 0)
                    {
                        target.RECEIPT_STATUS_SC = ReceiptStatus.PartArrival;
                    }
                    if ((target.EXPECTED_QTY == target.ARRIVED_QTY.GetValueOrDefault()) &&
                        target.ARRIVED_QTY > 0)
                    {
                        target.RECEIPT_STATUS_SC = ReceiptStatus.Arrival;
                    }
                    if (target.ARRIVED_QTY.GetValueOrDefault() == 0)
                    {
                        target.RECEIPT_STATUS_SC = ReceiptStatus.New;
                    }
                }                
                repo.Update(target);
            }

        }       

        /// <summary>
        /// Takes the equipment line's arrived quantity back from the matching lines in list order,
        /// each capped at what it has arrived but not received or rejected. Example: equipment 10;
        /// line A (arrived 8, received 3, rejected 1) gives back 4, leaving 6; line B (arrived 5,
        /// nothing received) gives back 5 and drops to 0; the equipment line keeps 1.
        /// </summary>
        private void GenerateReceiptDetails()
        {
            List<receipt_detail> toBeMergedTarget = details
                    .Where(a => a.SKU_ID == equipmentdetail.SKU_ID)
                    .ToList();
            decimal? toPutAwayQty = equipmentdetail.ARRIVED_QTY;
            foreach (receipt_detail target in toBeMergedTarget)
            {
                if (toPutAwayQty <= 0)
                {
                    break;
                }
                decimal? notPutAwayQty = target.ARRIVED_QTY.GetValueOrDefault() - target.RECEIVED_QTY - target.REJECTED_QTY;
                if (toPutAwayQty <= notPutAwayQty)
                {
                    target.ARRIVED_QTY = target.ARRIVED_QTY.GetValueOrDefault() - toPutAwayQty;
                    toPutAwayQty = 0;                 
                    continue;
                }
                target.ARRIVED_QTY = target.ARRIVED_QTY.GetValueOrDefault() - notPutAwayQty;
                toPutAwayQty = toPutAwayQty - notPutAwayQty;
            }
            equipmentdetail.ARRIVED_QTY = toPutAwayQty;
        }

        /// <summary>
        /// A leftover above zero, such as the 1 in the example above, keeps the equipment line with
        /// that amount; zero removes the line.
        /// </summary>
        private void HandleEquipmentDetail()
        {
            if (equipmentdetail.ARRIVED_QTY > 0)
            {
                repo.Update(equipmentdetail);
                return;
            }
            repo.Delete(equipmentdetail);    
        }

        /// <summary>
        /// Loads the equipment line by receipt id and line id on first read and keeps it until the
        /// next Init.
        /// </summary>
        private receipt_equipment_detail EquipmentDetail
        {
            get
            {
                if (equipmentdetail == null)
                {
                    equipmentdetail = repo.GetByID<receipt_equipment_detail>(receiptid, lineid);
                }
                return equipmentdetail;
            }
        }

        private receipt Order
        {
            get
            {
                if (order == null)
                {
                    order = repo.GetByID<receipt>(receiptid);
                }
                return order;
            }
            
        }

        private void CheckOrderExist()
        {
            if (Order!=null)
            {
                return;
            }
            throw new BusinessException(
                    string.Format(C.R("入库单[{0}]不存在"),
                        receiptid));
        }

        private void CheckOrderDetailsExist()
        {
            if (details.Any())
            {
                return;
            }
            throw new BusinessException(
                    string.Format(C.R("入库单[{0}]明细不存在"),
                        receiptid));
        }

        private void CheckEquimentDetailExist()
        {
            if (EquipmentDetail!=null)
            {
                return;
            }
            throw new BusinessException(
                    string.Format(C.R("入库单[{0}]设备行号[{1}]不存在"), 
                        receiptid, 
                        lineid));
        }

        private void CheckOrderProcess()
        {
            // Requires at least one process entry for the receipt with the Arrival step.
            if (allOrderProcess.FirstOrDefault(d => d.EXECUTE_RPSTEP_SC == ReceiptStep.Arrival) == null)
            {
                throw new BusinessException(
                    string.Format(C.R("入库单[{0}]未维护到货流程"),
                        receiptid));
            }
        }

        /// <summary>
        /// Rejects the cancel when the matching SKU lines have nothing arrived that is not already
        /// received or rejected, e.g. arrived 5, received 3, rejected 2 sums to 0.
        /// </summary>
        private void CheckArrivalQty()
        {
            if (details
                    .Where(a => a.SKU_ID == equipmentdetail.SKU_ID)
                    .Sum(a => a.ARRIVED_QTY.GetValueOrDefault() - a.RECEIVED_QTY - a.REJECTED_QTY) == 0)
            {
                throw new BusinessException(
                    string.Format(C.R("设备行号[{1}]货品[{2}]没有可取消的到货量"),
                        receiptid,
                        lineid,
                        equipmentdetail.SKU_ID));
            }
        }

        /// <summary>
        /// 更新入库单表头: 到货总数由明细汇总; 表头状态未过到货时按明细重算(全部到货为到货, 有到货为部分到货, 否则新建)
        /// </summary>
        private void UpdateReceipt()
        {
            var receiptDetails = relatedData.GetDetails();
            Order.TOTAL_ARRIVED_QTY = receiptDetails.Sum(d => d.ARRIVED_QTY ?? 0);
            if (Order.RECEIPT_STATUS_SC <= ReceiptStatus.Arrival)
            {
                Order.RECEIPT_STATUS_SC = receiptDetails.All(d => d.RECEIPT_STATUS_SC == ReceiptStatus.Arrival) ? ReceiptStatus.Arrival
                    : Order.TOTAL_ARRIVED_QTY > 0 ? ReceiptStatus.PartArrival : ReceiptStatus.New;
            }
            repo.Update(Order);
            // The single commit for the run, after every Update and Delete issued by the earlier
            // steps.
            unitOfWork.Commit();
        }
    }
}
