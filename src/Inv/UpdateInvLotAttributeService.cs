/*
 * Changes the lot attributes of given lots on one receipt across the records that carry them:
 * inventory transactions, lot attribute rows, receipt and shipping history, putaway details and
 * putaway tasks. Init must run first, because every record filter reads its lots and receipt ID.
 * SetData may then hand in preloaded lists, which the properties filter the same way instead of
 * querying. Process checks the input before touching anything, then copies the DTO's attribute
 * values onto each matched record, stamping one user and one timestamp, and commits through the
 * unit of work.
 */
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using Quantum.Framework;
using System.Linq;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 配置属性
    /// </summary>
    public partial class UpdateInvLotAttributeService:IUpdateInvLotAttributeService
    {
        IWmsWorkContext _unity;
        WMSUnitOfWork _unitofWork;
        WMSCrudRepository _repo;

        /// <summary>
        /// Resolves the unit of work and the repository from the context once; both are kept for
        /// the life of the service.
        /// </summary>
        public UpdateInvLotAttributeService(IWmsWorkContext unity)
        {
            _unity = unity;
            _unitofWork = unity.Resolve<WMSUnitOfWork>();
            _repo = unity.Resolve<WMSCrudRepository>();
        }
        /// <summary>
        /// 库存交易记录
        /// </summary>
        List<inv_trans> _invTransList;
        /// <summary>
        /// 批属性
        /// </summary>
        List<lot_attribute> _lotAttributes;
        /// <summary>
        /// 收货历史
        /// </summary>
        List<receipt_detail_history> _histories;
        /// <summary>
        /// 收货上架
        /// </summary>
        List<putaway_detail> _putawayDetails;
        /// <summary>
        /// 上架任务
        /// </summary>
        List<putaway_task_detail> _putawayTaskDetails;
        /// <summary>
        /// 发货历史记录
        /// </summary>
        List<shipping_detail_history> _shippingDetailHistorys;
        /// <summary>
        /// The lots and receipt set by Init; every property filter reads them, so they must be set
        /// before any property is read.
        /// </summary>
        List<string> _lots;
        string _receiptId;
        LotAttributeDTO _lotAttrDTO;

        public void Init(List<string> lots, string receiptId,LotAttributeDTO lotAttrDTO)
        {
            _lots = lots;
            _receiptId = receiptId;
            _lotAttrDTO = lotAttrDTO;
        }

        /// <summary>
        /// Supplies preloaded lists so the properties filter them in memory instead of querying.
        /// Shipping history is not among them, so it is always queried on first use; a list passed
        /// as null is also queried.
        /// </summary>
        public void SetData(List<inv_trans> invTransList, List<lot_attribute> lotAttributes, List<receipt_detail_history> histories, List<putaway_detail> putawayDetails, List<putaway_task_detail> putawayTaskDetails)
        {
            _invTransList = invTransList;
            _lotAttributes = lotAttributes;
            _histories = histories;
            _putawayDetails = putawayDetails;
            _putawayTaskDetails = putawayTaskDetails;
        }
        /// <summary>
        /// 库存交易记录
        /// </summary>
        public List<inv_trans> InvTransList 
        { 
            get {
                // On the first read this queries received inbound transactions (type IN, source
                // ReceiptAdd, status OK) for the receipt and lots, then caches them. Later reads,
                // or reads after SetData, filter the cached list again with the same test and
                // return a new list of the same entity objects, so changes made to its items reach
                // the cached ones.
                if (_invTransList == null)
                {
                    _invTransList = _repo.GetByQuery<inv_trans>(s => s.TRANS_TYPE == TransType.IN && s.SOURCE_TRANS_TYPE == "ReceiptAdd"
                        && s.STATUS == "OK" && s.RECEIPT_ID == _receiptId && _lots.Contains(s.FROM_LOT)).ToList();
                }
                else
                {
                    return _invTransList.Where(s => s.TRANS_TYPE == TransType.IN && s.SOURCE_TRANS_TYPE == "ReceiptAdd"
                        && s.STATUS == "OK" && s.RECEIPT_ID == _receiptId && _lots.Contains(s.FROM_LOT)).ToList();
                }
                return _invTransList ?? new List<inv_trans>();
            }
        }
        /// <summary>
        /// 批属性
        /// </summary>
        public List<lot_attribute> LotAttributes 
        { 
            get {
                if (_lotAttributes == null)
                {
                    // Follows the same pattern, matching by lot and receipt; Check reads this
                    // first, so the query runs there and UpdateLostAttribute works on the cached
                    // rows.
                    _lotAttributes = _repo.GetByQuery<lot_attribute>(s => _lots.Contains(s.LOT) && s.RECEIPT_ID == _receiptId).ToList();
                }
                else
                {
                    return _lotAttributes.Where(s => _lots.Contains(s.LOT) && s.RECEIPT_ID == _receiptId).ToList();
                }
                return _lotAttributes ?? new List<lot_attribute>();
            }
        }
        /// <summary>
        /// 收货历史
        /// </summary>
        public List<receipt_detail_history> Histories 
        { 
            get {
                if (_histories == null)
                {
                    // Receipt history rows of these lots on this receipt, cached the same way.
                    _histories = _repo.GetByQuery<receipt_detail_history>(s => _lots.Contains(s.LOT) && s.RECEIPT_ID == _receiptId).ToList();
                }
                else
                {
                    return _histories.Where(s => _lots.Contains(s.LOT) && s.RECEIPT_ID == _receiptId).ToList();
                }
                return _histories ?? new List<receipt_detail_history>();
            }
        }
        /// <summary>
        /// 发货历史记录
        /// </summary>
        public List<shipping_detail_history> ShippingDetailHistorys
        {
            get
            {
                if (_shippingDetailHistorys == null)
                {
                    // Unlike the other lists, shipping history is matched by lot alone, with no
                    // receipt filter.
                    _shippingDetailHistorys = _repo.GetByQuery<shipping_detail_history>(s => _lots.Contains(s.LOT)).ToList();
                }
                else
                {
                    return _shippingDetailHistorys.Where(s => _lots.Contains(s.LOT)).ToList();
                }
                return _shippingDetailHistorys ?? new List<shipping_detail_history>();
            }
        }
        /// <summary>
        /// 收货上架
        /// </summary>
        public List<putaway_detail> PutawayDetails 
        { 
            get {
                if (_putawayDetails == null)
                {
                    // Putaway details, and the putaway task details below, are both matched by lot
                    // and receipt and cached as above.
                    _putawayDetails = _repo.GetByQuery<putaway_detail>(s => _lots.Contains(s.LOT) && s.RECEIPT_ID == _receiptId).ToList();
                }
                else
                {
                    return _putawayDetails.Where(s => _lots.Contains(s.LOT) && s.RECEIPT_ID == _receiptId).ToList();
                }
                return _putawayDetails ?? new List<putaway_detail>();
            }
        }
        /// <summary>
        /// 上架任务单
        /// </summary>
        public List<putaway_task_detail> PutawayTaskDetails 
        { 
            get {
                if (_putawayTaskDetails == null)
                {
                    _putawayTaskDetails = _repo.GetByQuery<putaway_task_detail>(s => _lots.Contains(s.LOT) && s.RECEIPT_ID == _receiptId).ToList();
                }
                else
                {
                    return _putawayTaskDetails.Where(s => _lots.Contains(s.LOT) && s.RECEIPT_ID == _receiptId).ToList();
                }
                return _putawayTaskDetails ?? new List<putaway_task_detail>();
            }
        }

        public void Process()
        {
            // Check runs before any change, so a missing lot list or an unknown lot throws before
            // any record is touched.
            Check();
            //更新属性值
            UpdateLostAttribute();
            //写操作
            WriteOption();
            // One commit at the end covers every change made in this call.
            _unitofWork.Commit();
        }

        /// <summary>
        /// Checks what Process relies on: Init gave the lots and the new attributes, and the lots' attribute rows exist.
        /// </summary>
        private void Check()
        {
            // Init's lots and attributes are required; a null DTO, a null lot list and an empty
            // one all give the same message.
            if (_lotAttrDTO == null || _lots == null || !_lots.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R("LOT")));
            }
            // Reading LotAttributes here loads and caches the rows; if none match the lots and
            // receipt, it throws and nothing is changed.
            if (!LotAttributes.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}不存在"), Quantum.FrameWorkCore.WebUI.C.R("LOT")));
            }
        }

        /// <summary>
        /// 写操作: the operation record of the change; which log (module, operation, content) it writes is shown nowhere in
        /// the tree.
        /// </summary>
        private void WriteOption()
        {
            throw new System.NotSupportedException("UpdateInvLotAttributeService.WriteOption is not in this tree.");
        }

        private void UpdateLostAttribute()
        {
            // One user and one timestamp are taken up front, so every record changed in this call
            // gets the same UPDATED_BY and UPDATED_DATE.
            var user = UserContext.GetLoginUser();
            string userName = user.UserID;
            DateTime dt = DateTime.Now;

            InvTransList.ForEach(n =>
            {
                // MapData copies the DTO's attribute values onto each transaction; the property
                // returns the same objects its cache holds, so the change lands on them.
                CommonMethod.MapData<LotAttributeDTO, inv_trans>(_lotAttrDTO, n);
                n.UPDATED_BY = user.UserID;
                n.UPDATED_DATE = dt;
            });
            LotAttributes.ForEach(n =>
            {
                CommonMethod.MapData<LotAttributeDTO, lot_attribute>(_lotAttrDTO, n);
                n.UPDATED_BY = user.UserID;
                n.UPDATED_DATE = dt;
            });

            Histories.ForEach(n => 
            {
                CommonMethod.MapData<LotAttributeDTO, receipt_detail_history>(_lotAttrDTO, n);
                n.UPDATED_BY = user.UserID;
                n.UPDATED_DATE = dt;
                // Receipt history rows are also passed to the repository's Update, one call per
                // row.
                _repo.Update(n);
            });
            PutawayDetails.ForEach(n =>
            {
                CommonMethod.MapData<LotAttributeDTO, putaway_detail>(_lotAttrDTO, n);
                n.UPDATED_BY = user.UserID;
                n.UPDATED_DATE = dt;
            });
            PutawayTaskDetails.ForEach(n =>
            {
                CommonMethod.MapData<LotAttributeDTO, putaway_task_detail>(_lotAttrDTO, n);
                n.UPDATED_BY = user.UserID;
                n.UPDATED_DATE = dt;
            });
            // Shipping history rows of these lots are changed whatever receipt they belong to,
            // since that list has no receipt filter.
            ShippingDetailHistorys.ForEach(n =>
            {
                CommonMethod.MapData<LotAttributeDTO, shipping_detail_history>(_lotAttrDTO, n);
                n.UPDATED_BY = user.UserID;
                n.UPDATED_DATE = dt;
            });
        }
    }
}
