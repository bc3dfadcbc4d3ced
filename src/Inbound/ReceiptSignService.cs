/*
 * Records, adjusts and cancels the sign-off of one receipt history line. Init must run first: it
 * registers the receipt with the related-data helper and stores the history GUID that every later
 * lookup uses. Creating and editing both validate the request first. SetDefault then turns the
 * requested quantity into a running total and writes the total, a status, the sign date and the
 * user into the history's RDH_UDF6 to RDH_UDF9 fields, after which the sign row is inserted or
 * updated. Cancelling clears those four fields and deletes the sign row.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using SCM.RoleManage.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Linq;
using Quantum.Framework;
using System.Linq.Expressions;
using Quantum.Infrastructure;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.UserSession;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 回单签收处理服务
    /// </summary>
    public partial class ReceiptSignService
    {
        private Quantum.Framework.IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ReceiptSignService(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            // Field initializers run before this body, so repo is already built when it is handed
            // to the related-data helper.
            this.relatedData = new ReceiptRelatedData(this.repo);
        }
        private CrudRepositoryBase repo = new CrudRepositoryBase(new UnitOfWork<scmwmsContext>());
        private readonly UnitOfWork<scmwmsContext> unitofWork = new UnitOfWork<scmwmsContext>();
        // 相关数据
        private ReceiptRelatedData relatedData;
        private ReceiptRelatedData RelatedData => relatedData;
        // 收货历史关联GUID
        private string receiptHistoryGuid = "";
        private Quantum.FrameWorkCore.BaseClass.Service.BaseService service = new Quantum.FrameWorkCore.BaseClass.Service.BaseService();
        // 是否新建
        private bool IsCreate;
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="guId"></param>
        /// <param name="receiptId"></param>
        public void Init(string guId, string receiptId)
        {
            RelatedData.Register(receiptId);
            receiptHistoryGuid = guId;
            IsCreate = false;
        }
        /// <summary>
        /// 签收数据修改
        /// </summary>
        /// <param name="receiptSign"></param>
        public void EditSign(ReceiptSignDetailEditDTO receiptSign)
        {
            // Only the first history row and the first sign row for the stored GUID are used; the
            // GUID carried in the request is only checked for being non-blank.
            var receiptDetailHistory = RelatedData.GetRDHs(receiptHistoryGuid).FirstOrDefault();
            var signDetail = RelatedData.GetReceiptSign(receiptHistoryGuid).FirstOrDefault();

            CheckHistorySignData(receiptSign, receiptDetailHistory);
            CheckExist(signDetail);
            // The limit counts the quantity already signed plus the requested one: with 3 signed,
            // 2 requested and 5 received it passes, while 3 requested would make 6 and throw.
            CheckRequier(receiptSign, receiptDetailHistory, signDetail);
            // Must follow the checks, because it replaces the DTO's SIGN_QTY with the running
            // total before the DTO is applied to the entity.
            SetDefault(receiptSign, receiptDetailHistory, signDetail);
            signDetail.ExtendEX(receiptSign, null);

            service.AutoFillModelData(signDetail);
            repo.Update(signDetail);
        }
        /// <summary>
        /// 检测数据是否存在
        /// </summary>
        /// <param name="signDetail"></param>
        private void CheckExist(receipt_sign_detail signDetail)
        {
            if (signDetail == null)
            {
                throw new BusinessException($"回单签收{ receiptHistoryGuid }：数据不存在或已删除");
            }
        }
        /// <summary>
        /// 签收数据新建
        /// </summary>
        /// <param name="receiptSign"></param>
        public void CreateSign(ReceiptSignDetailEditDTO receiptSign)
        {
            // Stays true until the next Init, so SetDefault's create branch keeps running while it
            // is set.
            IsCreate = true;
            var receiptDetailHistory = RelatedData.GetRDHs(receiptHistoryGuid).FirstOrDefault();

            CheckHistorySignData(receiptSign, receiptDetailHistory);
            // No existing sign is passed, so only the requested quantity is compared with the
            // received quantity.
            CheckRequier(receiptSign, receiptDetailHistory);

            var signDetail = new receipt_sign_detail();
            // Runs before the mapping so that the generated GUID, warehouse, signer and sign
            // number reach the new entity through the mapper.
            SetDefault(receiptSign, receiptDetailHistory, signDetail);

            WmsAutoMapper.Mapper.Map(receiptSign, signDetail);

            service.AutoFillModelData(signDetail);
            repo.Insert(signDetail);
        }
        /// <summary>
        /// 取消签收
        /// </summary>
        public void CancelReceiptSig()
        {
            var receiptSign = RelatedData.GetReceiptSign(receiptHistoryGuid).FirstOrDefault();
            var receiptDetailHistory = RelatedData.GetRDHs(receiptHistoryGuid).FirstOrDefault();

            CheckExist(receiptSign);

            // The sign row must exist, but a missing history row is tolerated; when the row is
            // present, the fields SetDefault wrote are cleared.
            if (receiptDetailHistory != null)
            {
                receiptDetailHistory.RDH_UDF6 = null;
                receiptDetailHistory.RDH_UDF7 = null;
                receiptDetailHistory.RDH_UDF8 = null;
                receiptDetailHistory.RDH_UDF9 = null;
            }


            repo.Delete(receiptSign);
        }
        /// <summary>
        /// 设置签收单的默认值
        /// </summary>
        /// <param name="receiptSign"></param>
        /// <param name="receiptDetailHistory"></param>
        /// <param name="signDetail"></param>
        private void SetDefault(ReceiptSignDetailEditDTO receiptSign, receipt_detail_history receiptDetailHistory, receipt_sign_detail signDetail)
        {
            if (IsCreate)
            {
                // The history row is mapped in first, so the warehouse, GUID, signer and number
                // assigned below override whatever the mapping set.
                WmsAutoMapper.Mapper.Map(receiptDetailHistory, receiptSign);
                receiptSign.WH_ID = WhConfig.WH_ID;
                receiptSign.GUID = Guid.NewGuid().ToString("N");
                receiptSign.SIGNER = UserInfo.UserID;
                // The sign number is the 14-digit local timestamp followed by a 0 to 99 suffix
                // taken from a fresh GUID's hash, so it is 15 or 16 characters long.
                receiptSign.SIGN_NUM = string.Format("{0:yyyyMMddHHmmss}{1}", DateTime.Now, Math.Abs(Guid.NewGuid().GetHashCode() % 100));
            }
            // On edit the stored quantity is added to the request: 3 already signed plus 2
            // requested stores 5.
            var total = (signDetail?.SIGN_QTY ?? 0) + receiptSign.SIGN_QTY;
            receiptSign.SIGN_QTY = total;
            receiptDetailHistory.RDH_UDF6 = total.ToString();
            // The status is full only when the total equals the received quantity: 5 of 5 gives
            // 已签收, while 4 of 5 gives 部分签收.
            receiptDetailHistory.RDH_UDF7 = total == receiptDetailHistory.RECEIVED_QTY ? "已签收" : "部分签收";
            // A sign given without its date is dated when it is signed.
            receiptSign.SIGN_DATE = receiptSign.SIGN_DATE ?? DateTime.Now;
            receiptDetailHistory.RDH_UDF8 = receiptSign.SIGN_DATE.ToString();
            receiptDetailHistory.RDH_UDF9 = UserContext.GetLoginUser().UserID;
        }
        /// <summary>
        /// 检测回单历史数据是否合法
        /// </summary>
        /// <param name="receiptSign"></param>
        /// <param name="receiptDetailHistory"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckHistorySignData(ReceiptSignDetailEditDTO receiptSign, receipt_detail_history receiptDetailHistory)
        {
            // The checks run in this order, so a null request is reported before anything is read
            // from it.
            if (receiptSign == null)
            {
                throw new BusinessException(C.R("回单签收参数不能为空"));
            }

            if (string.IsNullOrWhiteSpace(receiptSign.RECEIPT_HISTORY_GUID))
            {
                throw new BusinessException(C.R("回单签收数据收货明细GUID不能为空"));
            }

            if (receiptDetailHistory == null)
            {
                throw new BusinessException(C.R("收货明细数据不存在或已删除"));
            }
        }
        /// <summary>
        /// 检测签收单是否完整
        /// </summary>
        /// <param name="receiptSign"></param>
        /// <param name="receiptDetailHistory"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckRequier(ReceiptSignDetailEditDTO receiptSign, receipt_detail_history receiptDetailHistory, receipt_sign_detail signDetail = null)
        {
            // Zero and negative quantities are refused, so each edit can only raise the signed
            // total.
            if (receiptSign.SIGN_QTY <= 0)
            {
                throw new BusinessException($"收货明细:{receiptSign.RECEIPT_HISTORY_GUID}签收数量需大于0!");
            }

            if (receiptSign.SIGN_QTY + (signDetail?.SIGN_QTY ?? 0) > receiptDetailHistory.RECEIVED_QTY)
            {
                throw new BusinessException($"收货明细:{receiptSign.RECEIPT_HISTORY_GUID}签收数量大于收货数量");
            }

        }

        /// <summary>
        /// 签收删除
        /// </summary>
        /// <param name="receiptSign"></param>
        public void ConcelSign(receipt_sign_detail receiptSign)
        {
            // Deletes the given entity directly, without the lookups or history resets that
            // CancelReceiptSig performs.
            repo.Delete(receiptSign);
        }

        /// <summary>
        /// 获取当前操作的仓库信息
        /// </summary>
        /// <returns></returns>
        public WHConfigQueryDTO WhConfig => CommonMethod.GetWh(unity);

        /// <summary>
        /// 获取用户信息
        /// </summary>
        /// <returns></returns>
        public DTO_LOGIN_USER_INFO UserInfo => UserContext.GetLoginUser();
    }
}
