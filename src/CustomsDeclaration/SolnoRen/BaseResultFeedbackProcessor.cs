/*
 * Processes quality-check results sent back for an existing qc record. Init stores the request and
 * then loads the qc header, registers the receipt it belongs to, and loads both the qc detail rows
 * and the receipt detail view rows for that receipt. Execute then locks every returned line,
 * prohibits commits, validates, and runs BeforeProcess, the subclass's Process and AfterProcess
 * before one final Commit. Init must run before Execute, because every request-backed property
 * reads the stored request. Subclasses point _qcDetail at the row being handled and call
 * QcDetailprocess for each returned line.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    /// <summary>
    /// 质检结果回传处理基础类
    /// </summary>
    public abstract partial class BaseResultFeedbackProcessor : BaseInspectionService, IResultFeedbackProcessor
    {
        /// <summary>
        /// 质检结果回传请求对象
        /// </summary>
        private QcResultFeedbackInfo _qcResultFeedbackInfo;
        /// <summary>
        /// 输入质检单头对象
        /// </summary>
        private qc _qc;
        /// <summary>
        /// 输入质检单明细
        /// </summary>
        private List<qc_detail> _qcDetails;
        /// <summary>
        /// 根据采购订单号关联搜索后的订单明细【预先加载数据】
        /// </summary>
        private List<v_receipt_detail_list> _vReceiptDetails;
        /// <summary>
        /// 当前处理的质检明细对象
        /// </summary>
        protected qc_detail _qcDetail;
        /// <summary>
        /// 具体处理
        /// </summary>
        protected abstract void Process();

        /// <summary>
        /// 质检单号
        /// </summary>
        protected string QcId
        {
            // Like ExternalReceiptId and Details, this reads the request stored by Init, so it
            // fails with a NullReferenceException if Init has not run yet.
            get { return _qcResultFeedbackInfo.QcId; }
        }
        /// <summary>
        /// 外部订单号
        /// </summary>
        protected string ExternalReceiptId
        {
            get { return _qcResultFeedbackInfo.ExternalReceiptId; }
        }
        /// <summary>
        /// 质检行信息
        /// </summary>
        protected List<QcDetailResultDTO> Details
        {
            get { return _qcResultFeedbackInfo.Details; }
        }
        /// <summary>
        /// 质检单头对象
        /// </summary>
        protected qc Qc
        {
            get { return _qc; }
        }
        /// <summary>
        /// 质检单明细
        /// </summary>
        protected List<qc_detail> QcDetails
        {
            get { return _qcDetails; }
        }
        /// <summary>
        /// 根据采购订单号关联搜索后的订单明细
        /// </summary>
        protected List<v_receipt_detail_list> VReceiptDetails
        {
            get { return _vReceiptDetails; }
        }

        /// <summary>
        /// 基础类构造
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="unitOfWork"></param>
        /// <param name="unitOfWorkWrap"></param>
        public BaseResultFeedbackProcessor(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap) { }

        /// <summary>
        /// 初始化上下文信息
        /// </summary>
        /// <param name="qcResultFeedbackInfo">质检结果回传请求对象</param>
        public void Init(QcResultFeedbackInfo qcResultFeedbackInfo)
        {
            // The request has to be stored first, because InitData reads QcId through it.
            _qcResultFeedbackInfo = qcResultFeedbackInfo;
            InitData();
        }
        /// <summary>
        /// 初始化处理中使用的数据
        /// </summary>
        private void InitData()
        {
            _qc = GetQc();//输入质检单头对象
            // This must come after GetQc, which guarantees RECEIPT_ID is set. It must also come
            // before GetVReceiptDetails, whose query filters on _receiptRelatedData.OrderId.
            _receiptRelatedData.Register(Qc.RECEIPT_ID);//注册订单相关数据
            _qcDetails = GetQcDetails();//输入质检单明细
            _vReceiptDetails = GetVReceiptDetails();//根据采购订单号关联搜索后的订单明细
        }

        /// <summary>
        /// 对外统一执行方法
        /// </summary>
        public void Execute()
        {
            // One locker under the function name "QmsQcResultToWms" is shared by all lines.
            // Disposing it at the end of the using block covers both success and exceptions.
            using (var quantumLocker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("QmsQcResultToWms", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                quantumLocker.SetWhId(this.Unity.GetWhGid());
                //质检决策明细增加锁
                Details.ForEach(detail =>
                {
                    // The same locker is re-initialised for each line under the key QcId plus
                    // LineId. All line locks are taken before any validation or change.
                    quantumLocker.Init(QcId, detail.LineId, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    quantumLocker.Lock();
                });
                // From here on the steps run under a prohibited commit, so validation, hooks and
                // Process are committed together by Commit. If any of them throws, the using block
                // exits before Commit is reached.
                UnitOfWorkWrap.ProhibitCommit();//进入后禁止再次提交事务
                ValidateData();
                BeforeProcess();
                Process();//处理业务
                AfterProcess();
                Commit();
            }
        }
        protected virtual void ValidateData()
        {
            // Every returned line must match a qc_detail by LINE_ID. If several rows share a
            // LINE_ID, only the first is checked.
            foreach (var detail in Details)
            {
                var qcDetail = QcDetails
                    .FirstOrDefault(x => x.LINE_ID == detail.LineId);
                CheckQcDetail(detail, qcDetail);
            }
        }
        /// <summary>
        /// 处理开始前
        /// </summary>
        protected virtual void BeforeProcess()
        {
            return;
        }
        /// <summary>
        /// 处理结束后
        /// </summary>
        protected virtual void AfterProcess()
        {
            return;
        }
        /// <summary>
        /// 提交后
        /// </summary>
        protected virtual void OnCommitted()
        {
            return;
        }

        /// <summary>
        /// 统一提交
        /// </summary>
        private void Commit()
        {
            // OnCommitted is handed to AppServiceCommon.Commit as a callback. Following the
            // existing note, print steps belong in an OnCommitted override.
            AppServiceCommon.Commit(this, OnCommitted);//如果有打印记得放在这
        }

        /// <summary>
        /// 获取质检单
        /// </summary>
        /// <returns></returns>
        protected qc GetQc()
        {
            // CheckQc throws a BusinessException when the row is missing or has no RECEIPT_ID, so
            // callers get a qc that is non-null and has a receipt.
            var qcEntity = _repo.GetByID<qc>(QcId);
            CheckQc(QcId, qcEntity);
            return qcEntity;
        }
        /// <summary>
        /// 获取质检单明细
        /// </summary>
        /// <returns></returns>
        protected List<qc_detail> GetQcDetails()
        {
            var details = _repo.GetByQuery<qc_detail>(x => x.QC_ID == QcId);
            CheckQcDetails(details);
            return details;
        }
        protected List<v_receipt_detail_list> GetVReceiptDetails()
        {
            // The query depends on _receiptRelatedData having been registered in InitData, so
            // calling this earlier would query with an unregistered order.
            var details = _repo.GetByQuery<v_receipt_detail_list>(x => x.RECEIPT_ID == _receiptRelatedData.OrderId);
            CheckReceiptDetails(details);
            return details;
        }


        #region Check
        /// <summary>
        /// 校验质检单
        /// </summary>
        /// <param name="qc">质检单</param>
        protected void CheckQc(string QcId, qc Qc)
        {
            if (Qc is null)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]数据不存在或已删除"), R("QC_ID"), QcId));
            }
            if (string.IsNullOrEmpty(Qc.RECEIPT_ID))
            {
                throw new BusinessException("质检单未记录入库单号");
            }
        }
        /// <summary>
        /// 校验质检单明细
        /// </summary>
        /// <param name="details">质检单明细</param>
        private void CheckQcDetails(List<qc_detail> details)
        {
            if (details.IsEmpty())
            {
                throw new BusinessException("质检单未查找到对应的质检明细");
            }
        }
        /// <summary>
        /// 校验入库明细
        /// </summary>
        /// <param name="details">入库明细</param>
        private void CheckReceiptDetails(List<v_receipt_detail_list> details)
        {
            if (details.IsEmpty())
            {
                throw new BusinessException("质检单未查找到对应的入库明细");
            }
        }

        /// <summary>
        /// 校验质检明细
        /// </summary>
        /// <param name="detail">质检结果回传行</param>
        /// <param name="qcDetail">质检明细</param>
        protected void CheckQcDetail(QcDetailResultDTO detail, qc_detail qcDetail)
        {
            if (qcDetail is null)
            {
                throw new BusinessException($"行号【{detail.LineId}】未查找到质检明细");
            }
            // 已完成质检不允许再次质检
            if (qcDetail.QCD_QTY > 0 && qcDetail.QCD_QTY >= qcDetail.QC_QTY)
            {
                throw new BusinessException($"行号【{detail.LineId}】质检明细已质检完成");
            }
        }
        #endregion

        /// <summary>
        /// 质检明细处理
        /// </summary>
        /// <param name="detail"></param>
        protected void QcDetailprocess(QcDetailResultDTO detail)
        {
            // This builds a new qc_detail that holds only the new values, and UpdateQcDetail then
            // applies them to _qcDetail. _qcDetail must already be set by the caller. For example,
            // GOOD 3 and DAMAGE 1 with Qty 4 and UnQty 1 give GOOD 7, DAMAGE 2 and QCD_QTY 9. A
            // QC_QTY of 10 then yields Processing, and a QC_QTY of 9 yields Complete.
            var qcDetail = new qc_detail();
            qcDetail.GOOD_QTY = _qcDetail.GOOD_QTY + detail.Qty;
            qcDetail.DAMAGE_QTY = _qcDetail.DAMAGE_QTY + detail.UnQty;
            // Each call writes two history rows, one Normal and one Damaged. Both are tagged with
            // the request's remark and external receipt id, and they are written even when a
            // quantity is zero.
            AddQcDetailHistory(_qcDetail, detail.Qty, SkuPropertyType.Normal.ToString(), detail.Remark, ExternalReceiptId);
            AddQcDetailHistory(_qcDetail, detail.UnQty, SkuPropertyType.Damaged.ToString(), detail.Remark, ExternalReceiptId);
            qcDetail.QCD_QTY = CommonMethod.GetDecPlus(qcDetail.GOOD_QTY, qcDetail.DAMAGE_QTY);
            qcDetail.QC_STATUS_SC = qcDetail.QCD_QTY < _qcDetail.QC_QTY ? QcStatus.Processing : QcStatus.Complete;
            UpdateQcDetail(_qcDetail, qcDetail);
        }
    }
}
