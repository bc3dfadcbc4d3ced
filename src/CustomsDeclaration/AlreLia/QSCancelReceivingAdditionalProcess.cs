/*
 * Removes the serial numbers scanned on a receipt line when the receiving of that line is
 * cancelled. Init stores the receipt id and line id. Exceute, called as a data processor with the
 * cancelled history rows, deletes every receipt_serial_detail row of that receipt and line.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.DTO.Request;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Additional.WMS;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Cache;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    /// <summary>
    /// 全升状态取消收货处理
    /// </summary>
    public class QSCancelReceivingAdditionalProcess : IDataProcessor<receipt_detail_history>
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo; 

        private string receiptId;
        private decimal lineId;

        public QSCancelReceivingAdditionalProcess(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.repo = repo;
        }

        public void Init(string receiptId, decimal lineId) 
        {
            this.receiptId = receiptId;
            this.lineId = lineId;
        }

        /// <summary>
        /// 撤销序列号: the serial numbers scanned on the cancelled receipt line are removed with the
        /// cancelled receiving.
        /// </summary>
        public void Exceute(List<receipt_detail_history> data)
        {
            // The filter uses only the ids from Init, so Init must run before this call. A line
            // without serial rows deletes nothing.
            repo.BatchDelete<receipt_serial_detail>(x => x.RECEIPT_ID == receiptId && x.RECEIPT_LINE_ID == lineId);
        }
    }
    
}
