/*
 * Handles receiving an assembled (bill-of-materials) item in two phases, using the receipt order
 * cached in the related data and the owner's SKU cache. Init loads one parent SKU, its lot,
 * quantity, component lines and optional case id, and clears the lazily loaded BOM and case
 * caches. The parameterless Exceute then checks the BOM, component quantities, the pre-receiving
 * limit and any existing case, and replaces the lot's EXTERNAL_LOT with a case id. Once receipt
 * detail histories exist, Exceute(rdhs) inserts one lpn_detail per component per history and
 * writes component SKU data back.
 */
using Quantum.FrameWorkCore.BaseClass.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    /// <summary>
    /// 组装件入库预设&补充入库处理器
    /// </summary>
    public class ReceivingBomPreAndAdditionalProcess : ICommandProcessor, IDataProcessor<receipt_detail_history>
    {
        private string skuId;
        /// <summary>
        /// 原批号
        /// </summary>
        private string orgExtLot;
        private LotAttributeEditDTO lot;
        private decimal receivedQty;
        /// <summary>
        /// In-memory case serial counter; zero means not yet read from the database since the last
        /// Init.
        /// </summary>
        private decimal maxCaseSerialNo;
        private string caseId;
        private List<ReceivingBomDetailRequestDTO> bomDetails;

        private BaseService _autofillService;
        /// <summary>
        /// Created on first use only, so a processor that never saves LPN details never builds the
        /// service.
        /// </summary>
        private BaseService AutofillService
        {
            get
            {
                if (_autofillService == null)
                {
                    _autofillService = new BaseService();
                }
                return _autofillService;
            }
        }

        private CrudRepositoryBase repo;
        private ISkuService skuService;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private CacheReceiptRelatedData relatedData;
        private CacheOwnerInfo ownerInfo;

        /// <summary>
        /// 返回数据
        /// </summary>
        public List<receipt_detail_history> Data { get; private set; }

        private Dictionary<string, bom_detail> details;
        /// <summary>
        /// 组装件明细
        /// </summary>
        private Dictionary<string, bom_detail> Details
        {
            get
            {
                // Cached until the next Init; the first access runs two queries.
                if (details == null)
                {
                    string ownerId = relatedData.GetOrder().OWNER_ID;
                    // Takes the first active BOM for the order owner and parent SKU; if none
                    // exists the id is null and the detail query below finds no rows.
                    string bomId = repo.GetQueryableByQuery<bom>(n => n.OWNER_ID == ownerId && n.SKU_ID == skuId && n.IS_ACTIVE == "Y")
                         .Select(n => n.BOM_ID)
                         .FirstOrDefault();
                    // Keyed by component SKU id; two lines with the same component would make
                    // ToDictionary throw.
                    details = repo.GetByQuery<bom_detail>(n => n.BOM_ID == bomId)
                        .ToDictionary(n => n.COMPONENT_SKU_ID, n => n);
                }
                return details;
            }
        }

        private List<lpn_detail> lpnDetails;
        /// <summary>
        /// 包箱明细
        /// </summary>
        public List<lpn_detail> LpnDetails
        {
            get
            {
                // Queried only when a case id was supplied; before SetExtLot runs, EXTERNAL_LOT
                // still holds the original lot, so this matches the lot stored in LPN_DUDF10.
                if (lpnDetails == null && !string.IsNullOrEmpty(caseId))
                {
                    lpnDetails = repo.GetByQuery<lpn_detail>(n => n.LPN_DUDF10 == lot.EXTERNAL_LOT && n.CASE_ID == caseId);
                }
                // An empty result without a case id is not cached, so a new list is returned on
                // each access.
                return lpnDetails ?? new List<lpn_detail>();
            }
        }


        /// <summary>
        /// 构造函数
        /// </summary>
        public ReceivingBomPreAndAdditionalProcess(CacheReceiptRelatedData relatedData, CacheOwnerInfo ownerInfo, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, ISkuService skuService)
        {
            this.relatedData = relatedData;
            this.ownerInfo = ownerInfo;
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.skuService = skuService;
        }

        /// <summary>
        /// 初始化参数
        /// </summary>
        public void Init(string skuId, LotAttributeEditDTO lot, decimal receivedQty, List<ReceivingBomDetailRequestDTO> bomDetails, string caseId)
        {
            this.skuId = skuId;
            this.lot = lot;
            this.receivedQty = receivedQty;
            this.bomDetails = bomDetails;
            // Resetting the counter and both caches lets one instance be reused for another SKU or
            // lot without stale values.
            this.maxCaseSerialNo = 0;
            this.caseId = caseId;
            this.details = null;
            this.lpnDetails = null;
        }

        /// <summary>
        /// 执行
        /// </summary>
        public void Exceute()
        {
            // With no order the call returns quietly: no checks run and the lot keeps its original
            // EXTERNAL_LOT.
            if (!IsValid())
            {
                return;
            }
            // Each check throws BusinessException on failure, so SetExtLot only runs when all four
            // pass.
            Validation();
            SetExtLot();
        }

        /// <summary>
        /// 处理批次信息
        /// </summary>
        private void SetExtLot()
        {
            // The original lot must be saved before it is overwritten; GerateCaseId and
            // GenerateLpnDetail read it.
            orgExtLot = lot.EXTERNAL_LOT;
            if (string.IsNullOrEmpty(caseId))
            {
                // 生成箱号
                caseId = GerateCaseId();
            }
            // The caller's lot object is changed in place, so later receiving code sees the case
            // id as its external lot.
            lot.EXTERNAL_LOT = caseId;
        }

        /// <summary>
        /// 执行
        /// </summary>
        public void Exceute(List<receipt_detail_history> rdhs)
        {
            // Meant to run after the parameterless Exceute, which sets caseId and orgExtLot used
            // by the inserted rows.
            Data = rdhs;
            SaveBomDetails(rdhs);
            UpdateSkuInfo();
        }

        /// <summary>
        /// 是否有效操作
        /// </summary>
        /// <returns></returns>
        private bool IsValid()
        {
            return relatedData.GetOrder() != null;
        }

        /// <summary>
        /// 校验逻辑
        /// </summary>
        private void Validation()
        {
            CheckHasBom();
            CheckBomQtyMatch();
            CheckReceivedQtyLimit();
            CheckHasCase();
        }

        private void CheckHasBom()
        {
            string ownerId = relatedData.GetOrder().OWNER_ID;
            if (repo.GetQueryableByQuery<bom>(n => n.OWNER_ID == ownerId && n.SKU_ID == skuId && n.IS_ACTIVE == "Y").Any() == false)
            {
                throw new BusinessException(string.Format(C.R("该货品[{0}]没有可用的组装件"), relatedData.SkuId));
            }
        }

        private void CheckBomQtyMatch()
        {
            var dicDetails = Details;
            // Equal counts plus every BOM component being found below means the request lists each
            // component exactly once.
            if (dicDetails.Count != bomDetails.Count)
            {
                throw new BusinessException(string.Format(C.R("该货品[{0}]子件不匹配"), skuId));
            }
            foreach (var detail in dicDetails.Values)
            {
                var bomDetail = bomDetails.FirstOrDefault(n => n.SkuId == detail.COMPONENT_SKU_ID);
                if (bomDetail == null)
                {
                    throw new BusinessException(string.Format(C.R("该货品[{0}]子件[{1}]未收货"), skuId, detail.COMPONENT_SKU_ID));
                }
                // Needs an exact match: with BOM_QTY 2 and a parent quantity of 5, the component
                // line must report 10.
                if (bomDetail.ReceivedQty != detail.BOM_QTY * receivedQty)
                {
                    throw new BusinessException(string.Format(C.R("该货品[{0}]子件[{1}]数量不匹配[{2}:{3}]"), skuId, detail.COMPONENT_SKU_ID, bomDetail.ReceivedQty, detail.BOM_QTY * receivedQty));
                }
            }
        }

        private void CheckReceivedQtyLimit()
        {
            var details = relatedData.GetDetails();
            decimal arrivedQty = GetArrivedQty();
            // Already received plus rejected quantity plus this request must fit within what
            // arrived. Example: arrived 100, received 60, rejected 5, new 40 gives 105, which
            // throws and reports 35 as receivable.
            decimal? receivedQty1 = details.Sum(n => n.RECEIVED_QTY + n.REJECTED_QTY) + receivedQty;
            if (receivedQty1 > arrivedQty)
            {
                throw new BusinessException(string.Format(C.R("该货品[{0}]收货量[{1}]大于可收货量[{2}]"), relatedData.SkuId, this.receivedQty, arrivedQty - details.Sum(n => n.RECEIVED_QTY + n.REJECTED_QTY)));
            }
        }

        private void CheckHasCase()
        {
            // With no case id a new case is generated later, so there is nothing existing to
            // check.
            if (string.IsNullOrEmpty(caseId))
            {
                return;
            }
            if (LpnDetails.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("箱号[{0}]批次[{1}]没有收货信息"), caseId, lot.EXTERNAL_LOT));
            }
            foreach (var detail in bomDetails)
            {
                // Each requested component must already appear in the existing case for this lot.
                if (LpnDetails.FirstOrDefault(n => n.SKU_ID == detail.SkuId) == null)
                {
                    throw new BusinessException(string.Format(C.R("箱号[{0}]批次[{1}]没有货品[{2}]收货信息"), caseId, lot.EXTERNAL_LOT, detail.SkuId));
                }
            }
        }

        private decimal GetArrivedQty()
        {
            string arrivalMode = ArrivalMode.PreReceiving.OrdinalCode();
            // Sums ARRIVED_QTY over pre-receiving rows for this receipt and SKU; with no rows the
            // result is 0, so any positive quantity fails the limit check.
            return repo.GetQueryableByQuery<receipt_equipment_detail>(n => n.RECEIPT_ID == relatedData.OrderId && n.SKU_ID == relatedData.SkuId
               && n.ARRIVAL_MODE == arrivalMode).Select(n => n.ARRIVED_QTY).Sum().GetValueOrDefault();
        }

        private void SaveBomDetails(List<receipt_detail_history> rdhs)
        {
            // With no histories nothing is inserted and the owner cache is left untouched.
            if (rdhs.Count == 0)
            {
                return;
            }
            receipt_detail_history rdh = rdhs.First();
            string[] skuIds = bomDetails.Select(n => n.SkuId).ToArray();
            // Loads the component SKUs and their UDFs into the owner cache so GenerateLpnDetail
            // can read SKU names.
            ownerInfo.AddSkus(rdh.OWNER_ID ?? rdh.SKU_OWNER_ID, skuIds);
            ownerInfo.AddSkuUdfs(rdh.OWNER_ID ?? rdh.SKU_OWNER_ID, skuIds);

            foreach (var rdh1 in rdhs)
            {
                var order = relatedData.GetOrder();
                string newCaseId = caseId;
                // Every history gets one row per component, all under the same case id.
                unitOfWork.Insert(bomDetails.Select(n => GenerateLpnDetail(n, rdh1, newCaseId)).ToList());
            }
        }

        private string GerateCaseId()
        {
            // Queried only on the first call after Init; later calls just increment the counter in
            // memory.
            if (maxCaseSerialNo == 0)
            {
                // Finds the highest existing case id for this parent SKU and original lot; ids
                // sort correctly as strings because the serial is padded to three digits.
                string lastCaseId = repo.GetQueryableByQuery<lpn_detail>(n => n.LPN_DUDF9 == skuId && n.LPN_DUDF10 == orgExtLot)
                    .Select(n => n.CASE_ID).OrderByDescending(n => n).FirstOrDefault();
                int serialNo = 0;
                if (!string.IsNullOrEmpty(lastCaseId))
                {
                    // The serial is the last three characters; a last case of "LOT1-007" gives 7,
                    // so the next id is "LOT1-008".
                    if (!int.TryParse(lastCaseId.Substring(lastCaseId.Length - 3, 3), out serialNo))
                    {
                        throw new BusinessException(string.Format(C.R("箱号[{0}]无法解析流水号"), lastCaseId));
                    }
                    // Three digits allow at most 999 cases per original lot.
                    if (serialNo == 999)
                    {
                        throw new BusinessException(string.Format(C.R("外部批号[{0}]已经达到最大流水号999"), orgExtLot));
                    }
                }
                maxCaseSerialNo = serialNo;
            }
            maxCaseSerialNo++;
            // Pads the serial to three digits, so serial 8 becomes "008".
            return $"{ orgExtLot}-{ maxCaseSerialNo.ToString().PadLeft(3, '0')}";
        }

        private lpn_detail GenerateLpnDetail(ReceivingBomDetailRequestDTO bom, receipt_detail_history rdh, string caseId)
        {
            var order = relatedData.GetOrder();
            lpn_detail lpnDetail = new lpn_detail
            {
                GUID = CommonMethod.GenerateGUID(),
                RECEIPT_ID = order.RECEIPT_ID,
                RECEIPT_EXTERNAL_ID = order.EXTERNAL_RECEIPT_ID,
                OWNER_ID = order.OWNER_ID,
                SKU_ID = bom.SkuId,
                SKU_NAME = ownerInfo.GetSku(order.OWNER_ID ?? order.SKU_OWNER_ID, bom.SkuId, false)?.SKU_NAME,
                CASE_ID = caseId,
                LPN_ID = string.Empty,
                QTY = 0,
                LPN_DUDF8 = rdh.GUID,
                LPN_DUDF9 = skuId,
                LPN_DUDF10 = orgExtLot
            };
            // Quantity, user-defined fields and autofilled values are applied after the key
            // fields; LPN_DUDF8, 9 and 10 are what the history link, GerateCaseId and LpnDetails
            // look up.
            UpdateLpnDetail(lpnDetail, bom, rdh);
            return lpnDetail;
        }

        private void UpdateLpnDetail(lpn_detail lpnDetail, ReceivingBomDetailRequestDTO bom, receipt_detail_history rdh)
        {
            // Component quantity is the history's received quantity times the BOM ratio: received
            // 3 with BOM_QTY 2 gives 6. Validation ensures each requested component has a Details
            // entry.
            lpnDetail.QTY += rdh.RECEIVED_QTY.Value * Details[bom.SkuId].BOM_QTY;
            if (bom.Udf != null)
            {
                // Copies request UDF values onto the row using the "LPN_D" prefix.
                lpnDetail.Extend(bom.Udf, "LPN_D");
            }
            AutofillService.AutoFillModelData(lpnDetail);
        }

        private void UpdateSkuInfo()
        {
            foreach (var item in bomDetails)
            {
                UpdateSkuInfo(item.SkuId, item.Sku, item.SkuUdf);
            }
        }

        private void UpdateSkuInfo(string skuId, SkuQueryDTO1 sku, UDFSettingDTO skuUdf)
        {
            // Lines with neither SKU data nor UDF settings leave the SKU unchanged.
            if (skuUdf == null && sku == null)
            {
                return;
            }
            var order = relatedData.GetOrder();
            if (order == null)
            {
                return;
            }
            // This method prefers SKU_OWNER_ID over OWNER_ID, while SaveBomDetails and
            // GenerateLpnDetail prefer OWNER_ID.
            skuService.Init(order.SKU_OWNER_ID ?? order.OWNER_ID, skuId);
            if (sku != null)
            {
                var skuDb = ownerInfo.GetSku(order.SKU_OWNER_ID ?? order.OWNER_ID, skuId, false);
                if (skuDb != null)
                {
                    // Only non-empty values overwrite the cached SKU, so blank request fields keep
                    // the stored values.
                    if (!string.IsNullOrEmpty(sku.CHINESE_MEDICINE_APPROVAL_NO))
                    {
                        skuDb.CHINESE_MEDICINE_APPROVAL_NO = sku.CHINESE_MEDICINE_APPROVAL_NO;
                    }
                    if (!string.IsNullOrEmpty(sku.FACTORY_NAME))
                    {
                        skuDb.FACTORY_NAME = sku.FACTORY_NAME;
                    }
                    if (!string.IsNullOrEmpty(sku.COUNTRY_OF_ORIGIN))
                    {
                        skuDb.COUNTRY_OF_ORIGIN = sku.COUNTRY_OF_ORIGIN;
                    }
                }
            }
            // Runs whenever SKU data or UDF settings were sent, so skuUdf reaches UpdateSkuUdf
            // even when only SKU fields were given.
            skuService.UpdateSkuUdf(skuUdf);
        }
    }
}
