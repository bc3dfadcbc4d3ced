/*
 * Confirms a shelf-life inventory count by finding the inventory transfer linked to the count,
 * confirming that transfer, and then closing the count. Init must set the count ID first. The
 * transfer is found by EXTERNAL_TRANSFER_ID equal to that ID and TR_UDF1 "InvCount", the same
 * filter ShelfLifeInvCountExecuteProcessor uses to find an existing transfer. If no such transfer
 * exists, the run throws before anything is confirmed or closed.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.CustomsDeclaration.ShelfLifeInvCount
{
    /// <summary>
    /// 确认临效品盘点单处理
    /// </summary>
    public class ShelfLifeInvCountConfirmProcessor
    {
        #region "字段"

        /// <summary>
        /// 基础仓储类
        /// </summary>
        private CrudRepositoryBase repo;


        /// <summary>
        /// 盘点服务
        /// </summary>
        private InvCountServiceNew invCountService;

        /// <summary>
        /// 转移服务
        /// </summary>
        private InvTransferServiceNew invTransferService;


        public ShelfLifeInvCountConfirmProcessor(Quantum.Framework.IWmsWorkContext unity)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.invCountService = unity.Resolve<InvCountServiceNew>();
            this.invTransferService = unity.Resolve<InvTransferServiceNew>();
        }
        #endregion


        /// <summary>
        /// 盘点单号
        /// </summary>
        private string invCountId;

        private inv_transfer invTransfer;
        /// <summary>
        /// The transfer is loaded on first use and kept. A null result is not cached, so each read
        /// queries again while no transfer exists. Calling Init with another count ID does not
        /// clear a transfer that is already loaded.
        /// </summary>
        private inv_transfer InvTransfer
        {
            get
            {
                if (invTransfer == null)
                {
                    invTransfer = repo.Get<inv_transfer>(x => x.EXTERNAL_TRANSFER_ID == invCountId && x.TR_UDF1 == "InvCount");
                }
                return invTransfer;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="invCountId"></param>
        public void Init(string invCountId)
        {
            this.invCountId= invCountId;
        }

        /// <summary>
        /// 执行
        /// </summary>
        public void Execute()
        {
            // The order of steps matters: the existence check stops the run before either step,
            // and the transfer is confirmed before the count is closed.
            CheckInvTransferExist();
            ConfirmInvTransfer();
            CloseInvCount();
        }

        /// <summary>
        /// 确认库存转移单
        /// </summary>
        private void ConfirmInvTransfer()
        {
            invTransferService.Init(InvTransfer.TRANSFER_ID);
            invTransferService.Confirm();
        }

        /// <summary>
        /// 关闭盘点单
        /// </summary>
        private void CloseInvCount()
        {
            // Only the count ID is passed. The second argument, which the execute processor fills
            // with the detail type, is null here.
            invCountService.SetParam(invCountId,null);
            invCountService.Close();
        }


        /// <summary>
        /// 检查是否有库存转移单
        /// </summary>
        private void CheckInvTransferExist()
        {
            if (InvTransfer == null)
            {
                throw new BusinessException("盘点单" + invCountId + "未生成库存转移单，不能确认");
            }
        }
    }
}
