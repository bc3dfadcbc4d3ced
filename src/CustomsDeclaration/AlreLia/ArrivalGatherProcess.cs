/*
 * Records a quantity arriving against one receipt line, after validating it, and commits the
 * result. Init stores the receipt, line and quantity, and registers the receipt with the shared
 * related-data cache. Exceute then runs the checks in order and inserts an equipment-detail row
 * for this arrival. Next it adds the quantity to the line and recomputes the header total and
 * status. The lazily loaded detail and order are reused by every later step, and nothing is
 * committed until the final header update.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using System.Linq;
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Report;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Service.Capability;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using SCM.Contract.Common.HttpHelper;
using SCM.WMS7.Model.Helper;
using SCM.WMS7.DTO.CustomsDeclaration.AlreLia;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.PackageOfLpn;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.DynamicQuery;
using SCM.Contract.Configration;
using Quantum.Framework;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public partial class ArrivalGatherProcess : AppServiceBase
    {
		protected CrudRepositoryBase repo;        
		IWmsWorkContext unity;
        UnitOfWork<scmwmsContext> unitOfWork;
        CacheReceiptRelatedData relatedData;
        /// <summary>
        /// Set only by Init, which must run before Exceute.
        /// </summary>
        string receiptid;
        decimal lineid;
        decimal arrivalqty;
        /// <summary>
        /// Filled on first read of the Detail property; UpdateReceiptDetail and UpdateReceipt read
        /// this field directly, so CheckOrderDetailExist must run first.
        /// </summary>
        receipt_detail detail;
        receipt order;
        receipt_equipment_detail equipmentdetail;
        receipt_process process;
        List<receipt_process_list> allOrderProcess;

        public ArrivalGatherProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = unity.Resolve<CacheReceiptRelatedData>();
        }

        public void Init(string receiptid, decimal lineid, decimal arrivalqty)
        {
            this.receiptid = receiptid;
            this.lineid = lineid;
            this.arrivalqty = arrivalqty;
            // Registering first makes GetOrderProcess, GetAllProcess and later GetDetails return
            // data for this receipt.
            relatedData.Register(receiptid);
            process = relatedData.GetOrderProcess();
            allOrderProcess = relatedData.GetAllProcess();
        }

        /// <summary>
        /// The checks run before any write, so a BusinessException from them leaves the repository
        /// untouched; the insert and both updates persist together at the commit in UpdateReceipt.
        /// </summary>
        public void Exceute()
        {
            CheckOrderExist();
            CheckOrderDetailExist();
            CheckOrderProcess();
            CheckArrivalQty();
            AddReceiptEquipmentDetail();
            UpdateReceiptDetail();
            UpdateReceipt();
        }

        private void UpdateReceiptDetail()
        {
            // A null arrived quantity counts as 0. For example, expected 10 and arrived 4 plus 3
            // gives 7, so the line becomes PartArrival; arrived 4 plus 6 gives 10, so it becomes
            // Arrival.
            detail.ARRIVED_QTY = (detail.ARRIVED_QTY ?? 0) + arrivalqty;
            if (detail.EXPECTED_QTY > detail.ARRIVED_QTY)
            {
                if (detail.ARRIVED_QTY > 0)
                {
                    detail.RECEIPT_STATUS_SC = ReceiptStatus.PartArrival;
                }
            }
            if (detail.EXPECTED_QTY == detail.ARRIVED_QTY)
            {
                if (detail.ARRIVED_QTY > 0)
                {
                    detail.RECEIPT_STATUS_SC = ReceiptStatus.Arrival;
                }
            }
            repo.Update(detail);
        }

        private decimal? MaxLineId()
        {
            // Takes the highest equipment-detail line number already stored for this receipt.
            return repo.GetQueryableByQuery<receipt_equipment_detail>(x => x.RECEIPT_ID == receiptid).OrderByDescending(x => x.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
        }
        private decimal GenerateDetailMaxLineId()
        {
            
            var nextmaxid = MaxLineId().GetValueOrDefault() + 1;
            return nextmaxid;
        }
        private receipt_detail Detail
        {
            get
            {
                // A missing row leaves the field null, so each later access queries again.
                if (detail == null)
                {
                    detail = repo.GetByID<receipt_detail>(receiptid, lineid);
                }
                return detail;
            }
        }

        private receipt Order {
            get {
                if(order == null)
                {
                    order = repo.GetByID<receipt>(receiptid);
                }
                return order;
            }
        }

        private void CheckOrderExist()
        {
            if(Order==null)
            {
                 throw new BusinessException(string.Format(C.R("入库单[{0}]不存在"), receiptid));
            }
        }

        private void CheckOrderDetailExist()
        {
            if (Detail == null)
            {
                throw new BusinessException(string.Format(C.R("入库单[{0}]行号[{1}]不存在"), receiptid, lineid));
            }
        }

        private void CheckOrderProcess()
        {            
            // Only looks for some configured process with the Arrival step; any other steps do not
            // matter here.
            var arrivalprocess = allOrderProcess.FirstOrDefault(d => d.EXECUTE_RPSTEP_SC == ReceiptStep.Arrival);
            if (arrivalprocess == null)
            {
                throw new BusinessException(string.Format(C.R("入库单[{0}]未维护到货流程"), receiptid));
            }
        }

        private void CheckArrivalQty()
        {
            // Zero and negative arrivals are rejected here, so ARRIVED_QTY can only grow.
            if (arrivalqty <= 0)
            {
                throw new BusinessException(C.R("输入到货量必须大于0"));
            }
            // Remaining quantity is expected minus arrived. For example, with expected 10 and
            // arrived 7 it is 3, so an arrival of 4 is rejected and an arrival of 3 is accepted.
            var waitingforqty = Detail.EXPECTED_QTY - (Detail.ARRIVED_QTY ?? 0);
            if (arrivalqty > waitingforqty)
            {
                throw new BusinessException(C.R("输入到货量不能大于待到货量"));
            }
        }

        /// <summary>
        /// 更新入库单表头: 到货总数由明细汇总; 表头状态未过到货时按明细重算(全部到货为到货, 有到货为部分到货, 否则新建)
        /// </summary>
        private void UpdateReceipt()
        {
            // Swaps the cached copy of this line for the in-memory one, so the sum and the status
            // test see this arrival's new quantity and status.
            var receiptDetails = relatedData.GetDetails().Select(d => d.LINE_ID == detail.LINE_ID ? detail : d).ToList();
            Order.TOTAL_ARRIVED_QTY = receiptDetails.Sum(d => d.ARRIVED_QTY ?? 0);
            // Relies on status ordering; a header already past Arrival keeps its status and only
            // gets the new total.
            if (Order.RECEIPT_STATUS_SC <= ReceiptStatus.Arrival)
            {
                Order.RECEIPT_STATUS_SC = receiptDetails.All(d => d.RECEIPT_STATUS_SC == ReceiptStatus.Arrival) ? ReceiptStatus.Arrival
                    : Order.TOTAL_ARRIVED_QTY > 0 ? ReceiptStatus.PartArrival : ReceiptStatus.New;
            }
            repo.Update(Order);
            unitOfWork.Commit();
        }

        /// <summary>
        /// 本次到货登记为一行设备明细(到货数量即本次数量), 行号接着该单已有的最大行号
        /// </summary>
        private void AddReceiptEquipmentDetail()
        {
            equipmentdetail = new receipt_equipment_detail
            {
                RECEIPT_ID = receiptid,
                LINE_ID = GenerateDetailMaxLineId(),
                SKU_ID = Detail.SKU_ID,
                SKU_NAME = Detail.SKU_NAME,
                PACK_ID = Detail.PACK_ID,
                EXTERNAL_RECEIPT_ID = Order.EXTERNAL_RECEIPT_ID,
                WH_ID = Order.WH_ID,
                ARRIVED_QTY = arrivalqty,
                ACTUAL_ARRIVAL_DATE = System.DateTime.Now
            };
            new Quantum.FrameWorkCore.BaseClass.Service.BaseService().AutoFillModelData(equipmentdetail);
            repo.Insert(equipmentdetail);
        }
    }
}
