/*
 * Builds an inventory lot transfer for selected QC lines and then rewrites those QC lines with the
 * new lot. Init stores the QC id, the line ids and the requested attributes. GenerateData then
 * loads the QC header, the selected lines, the receipt's putaway task details (through
 * CacheReceiptRelatedData) and the received stock, and validates them. It overlays the requested
 * attributes onto the first line's lot and groups the stock into one transfer detail per SKU,
 * location, LPN, lot and case. GenerateData returns null when none of the five tracked attributes
 * differ. Exceute reuses the QC lines loaded by GenerateData, so it must run after GenerateData on
 * the same instance.
 */
using SCM.WMS7.DTO.PO;
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.TMS7.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.CustomValidation;
using SCM.WMS7.Service.Common.Validation.Standard.Common;
using SCM.WMS7.Service.Common.Validation.Standard.PutawayTaskDetail;
using SCM.WMS7.Service.Common.Validation.Standard.Qc;
using SCM.WMS7.Service.Common.Validation.Standard.Qc.QcDetail;
using SCM.WMS7.Service.Common.Validation.Standard.Receipt;
using SCM.WMS7.Service.Common.WhSearch;
using SCM.WMS7.Service.Common.WhSearch.inbound;
using SCM.WMS7.Service.CostFee;
using SCM.WMS7.Service.CustomsDeclaration.SYDATEC.Validation;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.InvOp;
using SCM.WMS7.Service.InvQuery;
using SCM.WMS7.Service.Lpn;
using SCM.WMS7.Service.NextNumGen;
using SCM.WMS7.Service.RabbitMQ;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    public partial class InvTransferLotGenerateAndAdditionalProcess : Common.Processor.IDataProcessor<inv_transfer_pick_detail>
    {
        /// <summary>
        /// Every lookup in this class reads through this repository, and the QC line updates in
        /// UpdateQcDetail write through it.
        /// </summary>
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public InvTransferLotGenerateAndAdditionalProcess(CrudRepositoryBase repo, IWmsWorkContext unity)
        {
            this.repo = repo;
            this.unity = unity;
            // The transfer service supplies per-row available quantities and builds the transfer
            // document in GenerateDataByInvs; relatedData supplies the receipt's putaway task
            // details in Receipt.
            this.invTransferService = unity.Resolve<InvTransferServiceNew>();
            this.relatedData = unity.Resolve<CacheReceiptRelatedData>();
        }
        protected CacheReceiptRelatedData relatedData;
        private InvMoveAppService service;

        #region 质检属性
        /// <summary>
        /// These fields are filled in stages: Init sets qcId, lineIds and toLotAttribute,
        /// GenerateData fills qcInfo, qcDetails, ptDetails and invs, and Exceute reads qcDetails
        /// and toLotAttribute.
        /// </summary>
        private string qcId;
        private List<decimal> lineIds;
        private Model.Models.qc qcInfo;
        private List<Model.Models.qc_detail> qcDetails;
        private List<Model.Models.putaway_task_detail> ptDetails;
        private LotAttributeEditDTO toLotAttribute;
        private List<vinventory> invs;
        private InvTransferServiceNew invTransferService;
        /// <summary>
        /// The lot attributes this change may set (as UpdateQcDetail and GenerateToLot apply them).
        /// </summary>
        private readonly List<string> uniqueFieldsList = new List<string> { "EXTERNAL_LOT", "LOT_ATTR02", "LOT_ATTR08", "PRODUCE_DATE", "EXPIRE_DATE" };
        #endregion

        /// <summary>
        /// Must be called before GenerateData, because Qc and QcDetail filter on qcId and lineIds
        /// and GenerateToLot and IsChange read toLotAttribute.
        /// </summary>
        public void Init(string qcId, List<decimal> lineIds, LotAttributeEditDTO toLotAttribute)
        {
            this.qcId = qcId;
            this.lineIds = lineIds;
            this.toLotAttribute = toLotAttribute;
        }

        /// <summary>
        /// 修改转批次方法
        /// 1. 更新质检明细关键批次为现批次
        /// 2. 更新质检明细部分批次属性
        /// </summary>
        /// <param name="data">处理数据</param>
        public void Exceute(List<inv_transfer_pick_detail> data)
        {
            // A null or empty batch leaves the QC lines untouched, since UpdateQcDetail takes the
            // new lot from the first pick detail.
            if (data == null || !data.Any())
            {
                return;
            }
            UpdateQcDetail(data);
        }

        /// <summary>
        /// Relies on qcDetails having been loaded by an earlier GenerateData call on this instance;
        /// a null requested attribute keeps the line's current value and a non-null one replaces
        /// it.
        /// </summary>
        private void UpdateQcDetail(List<inv_transfer_pick_detail> data)
        {
            foreach (Model.Models.qc_detail item in qcDetails)
            {
                item.EXTERNAL_LOT = toLotAttribute.EXTERNAL_LOT ?? item.EXTERNAL_LOT;
                item.LOT_ATTR08 = toLotAttribute.LOT_ATTR08 ?? item.LOT_ATTR08;
                item.LOT_ATTR02 = toLotAttribute.LOT_ATTR02 ?? item.LOT_ATTR02;
                item.PRODUCE_DATE = toLotAttribute.PRODUCE_DATE ?? item.PRODUCE_DATE;
                item.EXPIRE_DATE = toLotAttribute.EXPIRE_DATE ?? item.EXPIRE_DATE;
                // Every QC line gets the first pick detail's TO_LOT; with pick details whose
                // TO_LOT values are A and B, all lines become A.
                item.LOT = data.First().TO_LOT;
                item.QCD_UDF3 = "MY";
                repo.Update(item);
            }
        }

        /// <summary>
        /// Throws BusinessException when a check fails and returns null when nothing changes;
        /// otherwise it returns the generated transfer header with its details attached.
        /// </summary>
        public InvTransferEditDTO GenerateData()
        {
            SetRalationData();
            // Stock is loaded after the related data because the query needs the receipt id and
            // the lines' receipt line ids and lots.
            Invs();
            // Validation runs after Invs because CheckInv inspects the loaded stock.
            Validation();
            LotAttributeDTO toLot = GenerateToLot(toLotAttribute);
            return GenerateDataByInvs(invs, toLot);
        }

        /// <summary>
        /// 设置关联数据方法
        /// </summary>
        private void SetRalationData()
        {
            // Qc runs first because Receipt only registers the receipt when the header was found.
            Qc();
            QcDetail();
            Receipt();
        }

        /// <summary>
        /// 验证方法
        /// </summary>
        private void Validation()
        {
            // CheckQcPutawayDetail must precede CheckQcPutawayTask, which enumerates ptDetails
            // without a null check; CheckQc runs first, so a missing header is reported before
            // anything that needs it.
            CheckQc();
            CheckQcDetail();
            CheckQcPutawayDetail();
            CheckQcPutawayTask();
            CheckInv();
        }

        /// <summary>
        /// 关键批次生成方法
        /// </summary>
        /// <param name="toLotAttribute">源批次属性</param>
        /// <returns></returns>
        private LotAttributeDTO GenerateToLot(LotAttributeEditDTO toLotAttribute)
        {
            // Starts from the first selected line's attributes so that fields outside the
            // requested set carry over; with line EXTERNAL_LOT "E1" and a request of EXTERNAL_LOT
            // null and LOT_ATTR02 "X", the result keeps "E1" and takes "X".
            LotAttributeDTO toLot = WmsAutoMapper.Mapper.Map<Model.Models.qc_detail, LotAttributeDTO>(qcDetails.First());
            toLot.EXTERNAL_LOT = toLotAttribute.EXTERNAL_LOT ?? toLot.EXTERNAL_LOT;
            toLot.LOT_ATTR02 = toLotAttribute.LOT_ATTR02 ?? toLot.LOT_ATTR02;
            toLot.LOT_ATTR08 = toLotAttribute.LOT_ATTR08 ?? toLot.LOT_ATTR08;
            toLot.PRODUCE_DATE = toLotAttribute.PRODUCE_DATE ?? toLot.PRODUCE_DATE;
            toLot.EXPIRE_DATE = toLotAttribute.EXPIRE_DATE ?? toLot.EXPIRE_DATE;
            return toLot;
        }

        /// <summary>
        /// 批次转换生成转换单数据
        /// </summary>
        /// <param name="invs">库存</param>
        /// <param name="toSkuLot">目的关键批次</param>
        /// <returns></returns>
        public InvTransferEditDTO GenerateDataByInvs(List<vinventory> invs, LotAttributeDTO toSkuLot)
        {
            // Compares only the five fields in uniqueFieldsList, and only against the first
            // selected line.
            if (!IsChange())
            {
                return null;
            }
            // The header takes the QC owner and fixed order-transfer mode, type and reason codes.
            InvTransferDTO invTransferDTO = new InvTransferDTO()
            {
                ownerId = qcInfo.OWNER_ID,
                transferModeSc = "OrderTransfer",
                transferTypeSc = "Normal",
                transferReasonSc = "Normal",
            };
            // Rows that share SKU, location, LPN, lot and case merge into one detail, ordered by
            // SKU; two rows with available quantities 3 and 5 give qty 8 and a single source entry
            // with USABLE_QTY 8 located at the first row's position.
            var invTransferDetailDTOs = invs.GroupBy(m => new { m.SKU_ID, m.LOC, m.LPN_ID, m.LOT, m.CASE_ID }).OrderBy(n => n.Key.SKU_ID).Select(n =>
            {
                var inv = n.First();
                var totalAvailableQty = n.Sum(m => invTransferService.GetAvailableQty(m));
                var invTransferDetailDTO = new InvTransferDetailDTO()
                {
                    skuId = inv.SKU_ID,
                    toLpnId = inv.LPN_ID,
                    toCaseId = inv.CASE_ID,
                    toLoc = inv.LOC,
                    qty = totalAvailableQty,
                    toSkuLot = toSkuLot,
                    invList = new List<InvQueryDTO>()
                        {
                            new InvQueryDTO()
                            {
                                OWNER_ID = inv.OWNER_ID,
                                SKU_ID = inv.SKU_ID,
                                USABLE_QTY = totalAvailableQty,
                                LOC = inv.LOC,
                                LPN_ID = inv.LPN_ID,
                                CASE_ID = inv.CASE_ID,
                                LOT = inv.LOT
                            }
                        }
                };
                return invTransferDetailDTO;
            }).ToList();

            // Generate returns the header and the details as a pair, and the details are attached
            // to the header so that the caller receives a single object.
            var generated = invTransferService.Generate(invTransferDTO, invTransferDetailDTOs, null);
            var invTransferEditDTO = generated.Item1;
            invTransferEditDTO.InvTransferDetails = generated.Item2;
            return invTransferEditDTO;
        }

        /// <summary>
        /// 查询质检单方法
        /// </summary>
        private void Qc()
        {
            // Leaves qcInfo null when no header matches, and CheckQc reports that case.
            this.qcInfo = repo.Get<Model.Models.qc>(a => a.QC_ID == this.qcId, false);
        }

        private void QcDetail()
        {
            // Restricts the result to the selected line ids of this QC, so lines that were not
            // chosen are neither validated nor updated.
            this.qcDetails = repo.GetByQuery<Model.Models.qc_detail>(a => a.QC_ID == this.qcId && this.lineIds.Contains(a.LINE_ID), true, false);
        }

        /// <summary>
        /// 查询收货单方法
        /// </summary>
        private void Receipt()
        {
            if (this.qcInfo != null)
            {
                // When the header is missing, ptDetails stays null; CheckQc throws before
                // CheckQcPutawayTask would touch it.
                relatedData.Register(this.qcInfo.RECEIPT_ID);
                this.ptDetails = relatedData.GetPutawayTaskDetails();
            }
        }

        /// <summary>
        /// 查询库存方法: the stock received on the selected QC lines (their receipt lines and lots).
        /// </summary>
        private void Invs()
        {
            // Returning early leaves invs null, which CheckInv reports when CheckQc has not
            // already thrown.
            if (this.qcInfo == null || this.qcDetails == null)
            {
                return;
            }
            var receiptId = this.qcInfo.RECEIPT_ID;
            var receiptLineIds = this.qcDetails.Select(a => a.RECEIPT_LINE_ID).Distinct().ToList();
            var lots = this.qcDetails.Select(a => a.LOT).Distinct().ToList();
            // Receipt line ids and lots are matched as separate sets, so a row matches if its line
            // belongs to any selected QC line and its lot belongs to any selected QC line; only
            // rows with positive INV_QTY count.
            this.invs = repo.GetByQuery<vinventory>(a => a.RECEIPT_ID == receiptId && receiptLineIds.Contains(a.RECEIPT_LINE_ID) && lots.Contains(a.LOT) && a.INV_QTY > 0);
        }

        private void CheckQc()
        {
            if (this.qcInfo == null)
            {
                throw new BusinessException(C.R("未查询到质检单信息"));
            }
        }

        /// <summary>
        /// 判断是否需要生成转批次单
        /// </summary>
        /// <returns></returns>
        private bool IsChange()
        {
            if (qcDetails.First().GenerateUniqueKey<Model.Models.qc_detail>(uniqueFieldsList.ToArray()) == toLotAttribute.GenerateUniqueKey<LotAttributeEditDTO>(uniqueFieldsList.ToArray()))
            {
                return false;
            }
            return true;
        }

        private void CheckQcDetail()
        {
            if (this.qcDetails == null || !this.qcDetails.Any())
            {
                throw new BusinessException(C.R("未查询到质检明细信息"));
            }
            // Any selected line whose status has moved past New blocks the change, because QC has
            // already started on it.
            if (this.qcDetails.Any(a => a.QC_STATUS_SC != (int)QcD.New))
            {
                throw new BusinessException(C.R("已开始质检，不允许修改属性"));
            }
        }

        private void CheckQcPutawayDetail()
        {
            if (this.ptDetails == null || !this.ptDetails.Any())
            {
                throw new BusinessException(C.R("入库单未查到上架明细,请检查"));
            }
        }

        /// <summary>
        /// 验证质检单关联的上架单是否拆分上架任务
        /// </summary>
        private void CheckQcPutawayTask()
        {
            // The check covers every putaway task detail of the whole receipt, not only those of
            // the selected lines.
            if (this.ptDetails.Any(a => a.PT_STATUS_SC != (int)PtMaster.Finished))
            {
                //报错，关联的上架单有未确认的上架任务
                throw new BusinessException(C.R("入库单还有未确认的上架任务"));
            }
        }

        private void CheckInv()
        {
            // Empty stock means there is nothing to transfer, so GenerateData stops here before
            // building the target lot.
            if (invs == null || !invs.Any())
            {
                throw new BusinessException(C.R("未查询到库存信息"));
            }
        }
    }
}
