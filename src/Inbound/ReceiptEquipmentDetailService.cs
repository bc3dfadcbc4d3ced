/*
 * Creates, edits and batch-updates a receipt's equipment lines (receipt_equipment_detail) together
 * with their per-status rows (receipt_equipment_status). Init loads the receipt and an equipment
 * line into fields, and the other methods work on those fields. Create checks the receipt set by
 * the last Init, while Edit calls Init itself with the exact line id. Create inserts the line plus
 * one status row per entry of the EquipmentStatus system code, then commits. Update and
 * UpdateStaus build QueryModel filters from receiptId, equipmentId and the loaded line and pass
 * them to a batch update. LINE_ID values come from a counter that survives between calls for the
 * same receipt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.FeeTools;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 入库管理-设备明细服务
    /// </summary>
    public partial class ReceiptEquipmentDetailService
    {
        private IWmsWorkContext _unity = DependencyContext.Resolve<IWmsWorkContext>();
        private CrudRepositoryBase _repo = new CrudRepositoryBase();
        private UnitOfWork<scmwmsContext> _unitOfWork = DependencyContext.Resolve<UnitOfWork<scmwmsContext>>();
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap = new UnitOfWorkWrap<scmwmsContext>();
        /// <summary>
        /// Receipt and equipment number of the last Init; GetEquipmentQuery,
        /// GetEquipmentStatusQuery and GetDetailMaxLineId filter by these values.
        /// </summary>
        private string receiptId;
        private string equipmentId;
        private receipt receipt = null;
        private receipt_equipment_detail equipmentDetail;
        private BaseService baseService = new BaseService();
        /// <summary>
        /// Last LINE_ID handed out; 0 means the receipt's stored maximum has to be read again.
        /// </summary>
        private decimal lineId = 0;
      
        /// <summary>
        /// 初始化 
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="equipmentId"></param>
        public void Init(string receiptId, string equipmentId)
        {
            // The line counter belongs to one receipt. Switching receipts clears it, so the next
            // Create reads the new receipt's maximum, while repeated Init calls for the same
            // receipt keep counting from the last value handed out.
            if (this.receiptId != receiptId)
            {
                lineId = 0;
            }
            receipt = GetReceipt(receiptId);
            equipmentDetail = Get(receiptId, equipmentId);
            this.receiptId = receiptId;
            this.equipmentId = equipmentId;
        }
         
        /// <summary>
        /// 初始化 
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="equipmentId"></param>
        /// <param name="lineId"></param>
        public void Init(string receiptId, string equipmentId, decimal lineId)
        {
            // Unlike the two-argument Init, this one leaves lineId untouched even when the receipt
            // changes.
            receipt = GetReceipt(receiptId);
            // Matches receipt, equipment number and line, so Edit works on exactly one stored row;
            // the result is null when none matches.
            equipmentDetail = Get(receiptId, equipmentId, lineId);
            this.receiptId = receiptId;
            this.equipmentId = equipmentId;
        }
         
        public receipt_equipment_detail EquipmentDetail
        {
            get { return equipmentDetail; }
        }

        private receipt GetReceipt(string receiptId)
        {
            return _repo.GetByID<receipt>(receiptId);
        }
        /// <summary>
        /// 设备类型 -- 创建
        /// </summary>
        /// <param name="data"></param>
        public void Create(ReceiptEquipmentDetailEditDTO data)
        {
            CheckRequire(data);//检查必填项是否为空
            // Create doesn't call Init. receipt and receiptId come from the last Init call, so
            // Init with data.RECEIPT_ID has to run first for the right receipt to be checked and
            // numbered.
            CheckReceiptExist();//检查交接单是否存在
            // Must follow CheckReceiptExist, because it reads the receipt's quantities without a
            // null check.
            CheckReceiptStatus();
            SetDefault(data);
            data.WH_ID = CommonMethod.GetWhGid(_unity);
            // Uses the receiptId field rather than data.RECEIPT_ID. Example: if the receipt's
            // highest stored line is 2, the first Create after Init gives 3 and the next gives 4
            // without another query.
            data.LINE_ID = GenerateDetailMaxLineId();
            // An empty status falls back to "10", the same code whose status row CreateStatus
            // stamps with the current user and time.
            data.EQIPMENT_STATUS = string.IsNullOrEmpty(data.EQIPMENT_STATUS) ? "10" : data.EQIPMENT_STATUS;//默认为新建
            receipt_equipment_detail model = WmsAutoMapper.Mapper.Map<ReceiptEquipmentDetailEditDTO, receipt_equipment_detail>(data, new receipt_equipment_detail());
            _unitOfWorkWrap.Insert(model);
            // The status rows take data.LINE_ID, which was set just above, and that links them to
            // the new line.
            CreateStatus(data);
            _unitOfWorkWrap.Commit();
        }

        private void CheckRequire(ReceiptEquipmentDetailEditDTO data)
        {
            if (String.IsNullOrEmpty(data.RECEIPT_ID))
            {
                throw new BusinessException(string.Format(C.R("ReceiptEquipmentDetailService_Check1"), "RECEIPT_ID"));
            }
            if (String.IsNullOrEmpty(data.EQUIPMENT_NO))
            {
                throw new BusinessException(string.Format(C.R("ReceiptEquipmentDetailService_Check1"), "EQUIPMENT_NO"));
            }
        }
 
        private void SetDefault(ReceiptEquipmentDetailEditDTO data)
        {
            data.ConvertNULL(autoConvertAllownull: true);
            baseService.AutoFillModelData(data);

        }

        private void CheckReceiptStatus()
        {
            // Example: expected 100 and received 100 blocks the change. A receipt whose expected
            // total is 0 is never blocked here.
            if (receipt.TOTAL_EXPECTED_QTY > 0 && receipt.TOTAL_RECEIVED_QTY >= receipt.TOTAL_EXPECTED_QTY)//恢复旧逻辑，“已达到总预期有数，并且已经收货数量达到预期数量”
            {
                throw new BusinessException(C.R("ReceiptController_000008"));
            }
        }
        private void CheckReceiptExist()
        {
            if (receipt == null)
            {
                throw new BusinessException(C.R("ReceiptEquipmentDetailService_Check2"));
            }
        }
        /// <summary> 
        /// 设备类型 -- 编辑
        /// </summary>
        /// <param name="data"></param>
        public void Edit(ReceiptEquipmentDetailEditDTO data)
        {
            CheckRequire(data);//检查必填项是否为空
            // Loads the exact line by RECEIPT_ID, EQUIPMENT_NO and LINE_ID, replacing the receipt
            // and detail fields.
            Init(data.RECEIPT_ID, data.EQUIPMENT_NO, data.LINE_ID);
            // The line's existence is checked before the receipt's; both come from the Init call
            // just above.
            CheckExist();//检查数据是否存在
            CheckReceiptExist();//检查交接单是否存在
            CheckReceiptStatus();
            // Defaults are filled into the DTO before mapping, so they are copied onto the stored
            // entity along with the edited values.
            SetDefault(data);
            // Maps onto the loaded equipmentDetail instance itself, which is then updated and
            // committed.
            var model = WmsAutoMapper.Mapper.Map(data, equipmentDetail);
            _repo.Update(model);
            _unitOfWorkWrap.Commit();         
        }

        /// <summary>
        /// 设备类型 -- 批量更新
        /// </summary>
        /// <param name="updateFactory"></param>
        public void Update(Expression<Func<receipt_equipment_detail, receipt_equipment_detail>> updateFactory)
        {
            // Requires a line loaded by Init. The filter, however, matches every line of the
            // receipt with the same EQUIPMENT_NO, not only the loaded one. Nothing here commits.
            CheckExist();//检查数据是否存在
            var queryModel = GetEquipmentQuery(); 
            _unitOfWorkWrap.BatchUpdate(queryModel, updateFactory);
        }


        
        /// <summary>
        /// 设备类型 -- 批量更新
        /// </summary>
        /// <param name="status"></param>
        /// <param name="updateFactory"></param>
        public void UpdateStaus(String status, Expression<Func<receipt_equipment_status, receipt_equipment_status>> updateFactory)
        {
            CheckExist();//检查数据是否存在
            // Filters by receipt, the loaded line's LINE_ID and the given status, so only that
            // status row of that line is targeted.
            var queryModel = GetEquipmentStatusQuery(status);
            _unitOfWorkWrap.BatchUpdate(queryModel, updateFactory);
        }
           

        private void CreateStatus(ReceiptEquipmentDetailEditDTO data)
        {
            var loginUserId = UserContext.GetLoginUser().UserID;//当前登录用户
            // Produces one status row per entry in this dictionary, keyed by the entry's code.
            var dictonary = CommonMethod.GetSysCodeDictonary("EquipmentStatus", _unity);
            List<receipt_equipment_status> models = new List<receipt_equipment_status>();
            foreach (var single in dictonary)
            {
                receipt_equipment_status statusModel = new receipt_equipment_status();
                statusModel.GUID = Guid.NewGuid().ToString("N");
                // The code doubles as the sort number: code "10" gives SEQ_NO 10.
                // Convert.ToDecimal throws a FormatException for a code that isn't numeric.
                statusModel.SEQ_NO = Convert.ToDecimal(single.Key);
                statusModel.STATUS = single.Key;
                statusModel.STATUS_NAME = single.Value;
                statusModel.RECEIPT_ID = data.RECEIPT_ID;
                statusModel.LINE_ID = data.LINE_ID;
                baseService.AutoFillModelData(statusModel);
                // Only the entry matching the default status "10" is marked as executed now, by
                // the logged-in user; the other rows get no executor or times.
                if (single.Key == "10")
                {
                    statusModel.EXECUTE_BY = loginUserId;
                    statusModel.EXECUTE_B_DATE = DateTime.Now;
                    statusModel.EXECUTE_E_DATE = DateTime.Now;
                }
                data.ConvertNULL(autoConvertAllownull: true);
                models.Add(statusModel);
            }
            
            // All status rows are inserted in one batch after the loop has built them.
            _repo.BatchInsert(models.ToArray());
        }

        private QueryModel GetEquipmentQuery()
        {
            return new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem { Field = "RECEIPT_ID", Value = receiptId },
                    new ConditionItem { Field = "EQUIPMENT_NO", Value = equipmentId }
                }
            };
        }

        private QueryModel GetEquipmentStatusQuery(string status)
        {
            return new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem { Field = "RECEIPT_ID", Value = receiptId },
                    new ConditionItem { Field = "LINE_ID", Value = equipmentDetail.LINE_ID },
                    new ConditionItem { Field = "STATUS", Value = status }
                }
            };
        }
        private void CheckExist()
        {
            if (equipmentDetail == null)
            {
                throw new BusinessException(C.R("ReceiptEquipmentDetailService_Check3"));
            }
        }
        /// <summary>
        /// Lets callers test for a loaded line without the BusinessException that CheckExist
        /// throws.
        /// </summary>
        public bool Exist()
        {
            return equipmentDetail != null;
        }

        private decimal GetDetailMaxLineId()
        {
            // Highest stored LINE_ID for the receipt, or 0 from FirstOrDefault on decimal when the
            // receipt has no lines.
            return _repo.GetQueryableByQuery<receipt_equipment_detail>(a => a.RECEIPT_ID == receiptId, false).OrderByDescending(a => a.LINE_ID).Select(w => w.LINE_ID).FirstOrDefault();   
        }
        /// <summary>
        /// 获取设备
        /// </summary>
        /// <returns></returns>
        private receipt_equipment_detail Get(string receiptId, string equipmentId)
        {
            return _repo.Get<receipt_equipment_detail>(a => a.RECEIPT_ID == receiptId && a.EQUIPMENT_NO == equipmentId,false);
        }

        private receipt_equipment_detail Get(string receiptId, string equipmentId, decimal lineId)
        {
            return _repo.Get<receipt_equipment_detail>(a => a.RECEIPT_ID == receiptId && a.EQUIPMENT_NO == equipmentId && a.LINE_ID == lineId, false);
        }

        /// <summary>
        /// The next LINE_ID of the receipt's equipment lines: the stored maximum is read once per receipt (Init resets it), then counted on.
        /// </summary>
        private decimal GenerateDetailMaxLineId()
        {
            if (lineId == 0)
            {
                lineId = GetDetailMaxLineId();
            }
            return ++lineId;
        }

    }
}
