/*
 * Removes the given receipt detail lines from an assembly receipt and marks its UDF. Init supplies
 * the receipt id and the assembly details whose LineId values name the lines to delete. Exceute
 * deletes through receiptProcess, which is set to skip the in-transit check and not commit status
 * updates, then sets R_UDF35 to "Y". Both steps use the shared cacheRelatedData, which
 * DeleteReceiptDetail registers for the receipt.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Core;
using Quantum.Framework;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.CustomsDeclaration.AlreLia;
using System.Linq.Expressions;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Command;
using Quantum.FrameWorkCore.Extensions;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    /// <summary>
    /// 拆装组装-添加其他收货明细
    /// </summary>
    public class AssmblysCreateRecetiptDetailAdditionalProcess : ICommandProcessor
    {
        private CacheReceiptRelatedData cacheRelatedData;

        private CrudRepositoryBase repo;

        private List<AssemblyGenerateReceiptDetail> assemblyDetails;

        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        private string receiptId;

        private IReceiptProcessService receiptProcess;

        private CacheSysSetting cacheSysSetting;

        public AssmblysCreateRecetiptDetailAdditionalProcess(
            CacheReceiptRelatedData cacheRelatedData,
            CrudRepositoryBase repo,
            UnitOfWorkWrap<scmwmsContext> unitOfWork,
            IReceiptProcessService receiptProcess,
            CacheSysSetting cacheSysSetting)
        {
            this.cacheRelatedData = cacheRelatedData;
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.receiptProcess = receiptProcess;
            this.cacheSysSetting = cacheSysSetting;
        }

        public void Init(string receiptId, List<AssemblyGenerateReceiptDetail> assemblyDetails)
        {
            this.receiptId = receiptId;
            this.assemblyDetails = assemblyDetails;
        }

        public void Exceute()
        {
            // Deletion must come first because it registers receiptId in cacheRelatedData, and the
            // UDF update reads from that cache.
            this.DeleteReceiptDetail();
            this.UpdateReceiptUdf();
        }

        private void UpdateReceiptUdf()
        {
            // Changes the cached UDF entity in place; if GetUdf returns null this throws
            // NullReferenceException.
            cacheRelatedData.GetUdf().R_UDF35 = "Y";
        }

        private void DeleteReceiptDetail()
        {
            var details = assemblyDetails.Select(s => s.LineId).ToList();


            this.cacheRelatedData.Register(receiptId);
            var receiptOrder = this.cacheRelatedData.GetOrder();
            this.cacheSysSetting.IsSettingSwitchOn(CacheSysSetting.RECEIPT_SUMMARY_DETAIL_DIMENSION_SWITCH, receiptOrder.OWNER_ID);

            // The processor is initialised and configured before any deletion. It gets the same
            // cache after RegisterSku, so it works with the order and SKUs already loaded.
            this.receiptProcess.Init(receiptId);
            receiptProcess.SetIsNotCheckIsIntransit();
            receiptProcess.SetUpdateStatusNotCommit();
            this.cacheRelatedData.RegisterSku();
            receiptProcess.SetRelatedData(this.cacheRelatedData);





            // Lines are deleted one at a time. UpdateOrder runs once after every deletion, not
            // after each line.
            foreach (var detail in assemblyDetails)
            {
                receiptProcess.DeleteDetail(detail.LineId);
            }
            receiptProcess.UpdateOrder();
        }
    }
}
