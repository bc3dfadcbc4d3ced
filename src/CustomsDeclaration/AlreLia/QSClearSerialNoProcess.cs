/*
 * Two processors move receipt line quantities by spec (RD_UDF10) as serials are scanned. A
 * non-empty RD_UDF5 marks a line holding scanned quantity; an empty one marks an unscanned base
 * line. QSCreateSerialDetailProcess validates a batch of serials for one spec and external lot and
 * fills their produce date from history. It moves serial count × LPN pack quantity off the lowest
 * base line onto a matching scanned line or a new split line, then inserts the serial rows.
 * QSClearSerialNoProcess undoes one scanned line: it merges its quantity back into a base line, or
 * turns the line itself back into one, then deletes its serials. Each uses CacheReceiptRelatedData
 * registered in Init, so Init must precede execution.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.DTO.Request;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Additional.WMS;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;
using System.Linq.Expressions;
using System;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    /// <summary>
    /// 全升状态清除序列号处理
    /// </summary>
    public partial class QSClearSerialNoProcess
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo; 

        private string receiptId;
        private decimal lineId;
        private CacheReceiptRelatedData relatedData;

        public QSClearSerialNoProcess(IWmsWorkContext unity, CrudRepositoryBase repo, CacheReceiptRelatedData relatedData)
        {
            this.unity = unity;
            this.repo = repo;
            this.relatedData = relatedData;
        }

        public void Init(string receiptId, decimal lineId) 
        {
            this.receiptId = receiptId;
            this.lineId = lineId;
            // The line is registered with the cache here because ReceiptDetail, Specs,
            // ExternalLot, the existence check and SetToBaseDetail all read it from there.
            relatedData.Register(receiptId, null, null, null);
            relatedData.RegisterDetail(lineId);
        }

        public receipt_detail ReceiptDetail => relatedData.GetDetail();

        /// <summary>
        /// Sales returns and "tran" receipts keep lines apart by external lot as well as by spec.
        /// </summary>
        private bool IsReturnOrder => relatedData.GetOrder().RECEIPT_TYPE_SC.IsIn("SalesReturns", "tran");

        /// <summary>
        /// The spec of the line being cleared. It is null when the line has no UDF row.
        /// </summary>
        private string Specs => relatedData.GetDetailUdf(lineId)?.RD_UDF10;

        private string ExternalLot => relatedData.GetDetailLot()?.EXTERNAL_LOT;

        private receipt_detail baseReceiptDetail;
        /// <summary>
        /// Loaded on first use. A null result is not stored, so each later access queries again.
        /// </summary>
        private receipt_detail BaseReceiptDetail
        {
            get
            {
                if (baseReceiptDetail == null)
                {
                    baseReceiptDetail = GetBaseReceiptDetail();
                }
                return baseReceiptDetail;
            }
        }

        /// <summary>
        /// Both checks throw before anything changes. Quantities are rolled back before the serial
        /// rows go.
        /// </summary>
        public void Exceute()
        {
            CheckReceiptDetailExist();
            CheckSerialExist();
            DecreaseReceiptDetailQty();
            DeleteSerialDetails();
        }

        /// <summary>
        /// 如果删除的明细是原明细，这将数量到原始数量，否则将合并明细
        /// </summary>
        private void DecreaseReceiptDetailQty()
        {
            // With no other base line to merge into, this line is turned back into the base line
            // itself; otherwise its quantity is merged into that line and the line is removed.
            if (BaseReceiptDetail == null)
            {
                SetToBaseDetail();   
            }
            else
            {
                RollbackReceiptDetail();
            }
        }

        private void SetToBaseDetail()
        { 
            // The quantities stay as they are. Clearing RD_UDF5 is what makes GetBaseReceiptDetail
            // in either processor see this line as unscanned again.
            var udf = relatedData.GetDetailUdf(lineId);
            var lot = relatedData.GetDetailLot(lineId);
            udf.RD_UDF5 = null;
            lot.PRODUCE_DATE = null;
            lot.EXPIRE_DATE = null;
            // Return lines keep their external lot, since base lines of returns are found by
            // external lot and this one must stay findable.
            if (!IsReturnOrder)
            {
                lot.EXTERNAL_LOT = null;
            }
        }

        private void RollbackReceiptDetail()
        { 
            var detail = relatedData.GetDetail();
            var baseDetail = BaseReceiptDetail;
            baseDetail.EXPECTED_QTY = baseDetail.EXPECTED_QTY + detail.EXPECTED_QTY;
            baseDetail.ARRIVED_QTY = baseDetail.ARRIVED_QTY + detail.ARRIVED_QTY;
            //将到货LOT数量合并至原始明细后，直接删除当前明细
            repo.Delete<receipt_detail>(receiptId, lineId);
            // The cleared line's lot and UDF rows are removed by the same receipt and line key.
            repo.Delete<receipt_detail_lot>(receiptId, lineId);
            repo.Delete<receipt_detail_udf>(receiptId, lineId);
        }

        private void CheckReceiptDetailExist()
        {
            if (relatedData.GetDetail() == null)
            {
                throw new BusinessException("入库明细不存在或已被删除");
            }
        }  

        /// <summary>
        /// The line can only be cleared while it still has scanned serials.
        /// </summary>
        private void CheckSerialExist()
        {
            // Only existence is checked here; the rows themselves are deleted last in Exceute.
            if (!repo.GetQueryableByQuery<receipt_serial_detail>(x => x.RECEIPT_ID == receiptId && x.RECEIPT_LINE_ID == lineId, false).Any())
            {
                throw new BusinessException("序列号不存在或已被删除");
            }
        }

        /// <summary>
        /// 删除该明细扫描的序列号
        /// </summary>
        private void DeleteSerialDetails()
        {
            repo.BatchDelete<receipt_serial_detail>(x => x.RECEIPT_ID == receiptId && x.RECEIPT_LINE_ID == lineId);
        }

        /// <summary>
        /// 原明细: the lowest other line of the receipt with the same spec in Arrival status and no
        /// scanned quantity (empty RD_UDF5); for sales returns and "tran" receipts also the same
        /// external lot, as QSCreateSerialDetailProcess chose it. Null when there is none.
        /// </summary>
        private receipt_detail GetBaseReceiptDetail()
        {
            // Candidates are other Arrival lines of the same spec with no scanned quantity.
            var query = repo.GetQueryableByQuery<v_receipt_detail_list>(x => x.RECEIPT_ID == receiptId &&
                                                                            x.LINE_ID != lineId &&
                                                                            x.RD_UDF10 == Specs &&
                                                                            x.RECEIPT_STATUS_SC == ReceiptStatus.Arrival &&
                                                                            string.IsNullOrEmpty(x.RD_UDF5), false);
            if (IsReturnOrder)
            {
                // The lot is read into a local so the filter compares against its value.
                var externalLot = ExternalLot;
                query = query.Where(x => x.EXTERNAL_LOT == externalLot);
            }
            // The cast to decimal? makes an empty query give null rather than 0, which the next
            // line turns into a null result.
            var baseLineId = query.OrderBy(x => x.LINE_ID).Select(x => (decimal?)x.LINE_ID).FirstOrDefault();
            return baseLineId == null ? null : repo.GetByID<receipt_detail>(receiptId, baseLineId);
        }
    }

    public partial class QSCreateSerialDetailProcess
    {
        private CrudRepositoryBase repo;
        private BaseService baseService;
        private CacheReceiptRelatedData relatedData;

        /// <summary>
        /// Taken from UserContext in Init and written as creator and updater of a split line.
        /// </summary>
        private DTO_LOGIN_USER_INFO loginUser;

        private string receiptId;
        private string specs;
        private string externalLot;
        private List<ReceiptSerialDetailEditDTO> serialDetails;
        private receipt_detail baseReceiptDetail;
        /// <summary>
        /// Caches the LPN quantity so the pack lookup runs once per instance.
        /// </summary>
        private decimal? lpnPackQty;

        private receipt_detail BaseReceiptDetail
        {
            get
            {
                if (baseReceiptDetail == null)
                {
                    baseReceiptDetail = GetBaseReceiptDetail();
                }
                return baseReceiptDetail;
            }
        } 

        /// <summary>
        /// 获取LPN数量
        /// </summary>
        private decimal LpnPackQty
        {
            get
            {
                if (this.lpnPackQty == null)
                {
                    // Reads PACK_QTY of the PACK_LEVEL "4" row of the spec's pack. A missing row
                    // gives 0, which is cached like any value and rejected by
                    // CheckLpnPackQtyMoreZero.
                    this.lpnPackQty = repo.Get<pack_detail>(x => x.PACK_ID == PackId && x.PACK_LEVEL == "4", false)?.PACK_QTY ?? 0;
                }
                return this.lpnPackQty.Value;
            }
        }

        /// <summary>
        /// Takes PACK_ID from a line of this receipt with the scanned spec; it is null when no such
        /// line exists.
        /// </summary>
        private string PackId => repo.Get<v_receipt_detail_list>(x => x.RECEIPT_ID == receiptId && x.RD_UDF10 == specs, false)?.PACK_ID; 

        private decimal SerialNoQty
        {
            get
            {
                // Example: 3 serials with an LPN quantity of 10 move 30 units.
                return serialDetails.Count * LpnPackQty;
            }
        }

        private bool IsReturnOrder => relatedData.GetOrder().RECEIPT_TYPE_SC.IsIn("SalesReturns", "tran");

        /// <summary>
        /// The line that receives the serials. It is set by IncreaseQty or SplitDetail and stamped
        /// on every new serial row.
        /// </summary>
        public decimal LineId { get; private set; }

        public QSCreateSerialDetailProcess(CrudRepositoryBase repo, BaseService baseService, CacheReceiptRelatedData relatedData)
        {
            this.repo = repo;
            this.baseService = baseService;
            this.relatedData = relatedData;
        }

        public void Init(string receiptId, string specs, string externalLot, List<ReceiptSerialDetailEditDTO> serialDetails)
        {
            this.receiptId = receiptId;
            this.specs = specs;
            this.externalLot = externalLot;
            this.serialDetails = serialDetails;
            this.loginUser = UserContext.GetLoginUser();
            // GetOrder in CheckOrderExist and IsReturnOrder reads this registration, so Init must
            // precede Execute.
            this.relatedData.Register(receiptId, null, null, null);
        }

        public void Execute()
        {
            // FillProduceDate runs before IncreaseDetailQty because MatchDetail and the lot copy
            // read the first serial's produce date. Splitting runs before DecreaseBaseDetailQty,
            // because a split copies the base line's lot and UDF rows, which that step may delete.
            // CreateSerialDetails comes last because it needs LineId.
            Validate();
            FillProduceDate();
            IncreaseDetailQty();
            DecreaseBaseDetailQty();
            CreateSerialDetails();
        }

        private void Validate()
        {
            // CheckQtyIsMore throws when no base line exists, so the two checks after it can read
            // BaseReceiptDetail fields.
            CheckOrderExist();
            CheckQtyIsMore();
            CheckLpnPackQtyMoreZero();
            CheckSkuIsSerial();
            CheckSerialNoAlreadyExist();
        }

        /// <summary>
        /// 跟据规格，批次，生产日期等条件合并明细，如果没有匹配明细需要拆分出新明细
        /// </summary>
        private void IncreaseDetailQty()
        {
            var detail = MatchDetail();
            if (detail != null)
            {
                IncreaseQty(detail);
            }
            else
            {
                SplitDetail();
            }

        }

        private void IncreaseQty(v_receipt_detail_list vdetail)
        {
            // Example: a matched line with RD_UDF5 "20" and expected 20 gets 3 serials at LPN 10.
            // Expected and arrived become 50, and RD_UDF5 becomes "50".
            this.LineId = vdetail.LINE_ID;
            var detail = repo.GetByID<receipt_detail>(receiptId, LineId);
            var detailUdf = repo.GetByID<receipt_detail_udf>(receiptId, LineId);
            detail.EXPECTED_QTY = detail.EXPECTED_QTY + SerialNoQty;
            detail.ARRIVED_QTY = detail.ARRIVED_QTY + SerialNoQty;
            detailUdf.RD_UDF5 = Convert.ToString(vdetail.RD_UDF5.ToDecimal() + SerialNoQty);
            var detailLot = repo.GetByID<receipt_detail_lot>(receiptId, LineId);
            // The lot row takes its lot fields from the first serial, since all serials of the
            // batch share them.
            SCM.WMS7.DTO.AutoMapper.Extend(detailLot, serialDetails.First(), string.Empty, false, null);
        }

        private void SplitDetail()
        {
            this.LineId = repo.GetQueryableByQuery<receipt_detail>(x => x.RECEIPT_ID == receiptId, false)
                .OrderByDescending(x => x.LINE_ID)
                .First()
                .LINE_ID + 1;
            CreateDetail();
            CreateDetailLot();
            CreateDetailUdf();
        }

        /// <summary>
        /// 创建新明细
        /// </summary>
        private void CreateDetail()
        {
            // The split line copies the base line and holds only the scanned quantity.
            var newDetail = WmsAutoMapper.Mapper.Map<receipt_detail>(BaseReceiptDetail);
            newDetail.LINE_ID = LineId;
            newDetail.EXPECTED_QTY = SerialNoQty;
            newDetail.ARRIVED_QTY = SerialNoQty;
            newDetail.CREATED_BY = newDetail.UPDATED_BY = this.loginUser.UserID;
            newDetail.CREATED_DATE = newDetail.UPDATED_DATE = DateTime.Now;
            repo.Insert(newDetail);
        }

        /// <summary>
        /// 创建新明细批次: the base line's lot on the new line, with the lot fields of the first serial,
        /// as IncreaseQty applies them.
        /// </summary>
        private void CreateDetailLot()
        {
            var newLot = WmsAutoMapper.Mapper.Map<receipt_detail_lot>(repo.GetByID<receipt_detail_lot>(receiptId, BaseReceiptDetail.LINE_ID));
            newLot.LINE_ID = LineId;
            SCM.WMS7.DTO.AutoMapper.Extend(newLot, serialDetails.First(), string.Empty, false, null);
            repo.Insert(newLot);
        }

        /// <summary>
        /// 创建新明细扩展属性: the base line's attributes on the new line, RD_UDF5 holding the scanned
        /// quantity and the temperatures taken from the latest history of the spec.
        /// </summary>
        private void CreateDetailUdf()
        {
            var newUdf = WmsAutoMapper.Mapper.Map<receipt_detail_udf>(repo.GetByID<receipt_detail_udf>(receiptId, BaseReceiptDetail.LINE_ID));
            newUdf.LINE_ID = LineId;
            newUdf.RD_UDF5 = Convert.ToString(SerialNoQty);
            FillTemperature(newUdf);
            repo.Insert(newUdf);
        }

        /// <summary>
        /// The line already scanned for this spec (RD_UDF5 set, Arrival status) with the same external
        /// lot and produce date as the scanned serials; null when there is none and a line is split off.
        /// </summary>
        private v_receipt_detail_list MatchDetail()
        {
            // FillProduceDate gave every serial the same produce date, so the first one stands for
            // the batch.
            var produceDate = serialDetails.First().PRODUCE_DATE;
            // The lowest already-scanned Arrival line of this spec with the same external lot and
            // produce date. Unlike base-line lookup, the external lot is matched for every receipt
            // type.
            return repo.GetQueryableByQuery<v_receipt_detail_list>(x => x.RECEIPT_ID == receiptId &&
                                                                       x.RD_UDF10 == specs &&
                                                                       x.EXTERNAL_LOT == externalLot &&
                                                                       x.PRODUCE_DATE == produceDate &&
                                                                       x.RECEIPT_STATUS_SC == ReceiptStatus.Arrival &&
                                                                       !string.IsNullOrEmpty(x.RD_UDF5), false)
                .OrderBy(x => x.LINE_ID)
                .FirstOrDefault();
        }

        /// <summary>
        /// Example: a base line expected 100 drops to 70 after 30 serial units and stays. One
        /// expected 30 drops to 0 and is deleted with its UDF and lot rows. CheckQtyIsMore keeps
        /// the result from going below zero.
        /// </summary>
        private void DecreaseBaseDetailQty()
        {
            //将原明细数量减少当前序列号数量
            BaseReceiptDetail.EXPECTED_QTY = BaseReceiptDetail.EXPECTED_QTY - SerialNoQty;
            BaseReceiptDetail.ARRIVED_QTY = BaseReceiptDetail.ARRIVED_QTY - SerialNoQty;
            //如果原明细数量为零，则删除原明细
            if (BaseReceiptDetail.EXPECTED_QTY <= 0)
            {
                repo.Delete<receipt_detail_udf>(BaseReceiptDetail.RECEIPT_ID, BaseReceiptDetail.LINE_ID);
                repo.Delete<receipt_detail_lot>(BaseReceiptDetail.RECEIPT_ID, BaseReceiptDetail.LINE_ID);
                repo.Delete(BaseReceiptDetail);
            }
        }

        /// <summary>
        /// Unreceived quantity is expected minus received minus scanned quantity in RD_UDF5. For
        /// example, expected 100, received 20 and RD_UDF5 "30" give 50.
        /// </summary>
        private decimal? GetUnReceiveQty(v_receipt_detail_list detail) => detail.EXPECTED_QTY - (detail.RECEIVED_QTY + detail.RD_UDF5.ToDecimal());

        private void CreateSerialDetails()
        {
            // Each serial row is tied to LineId with the LPN quantity as its pack quantity.
            // Creator and date fields are cleared before AutoFillModelData runs on the row.
            var details = WmsAutoMapper.Mapper.Map<List<receipt_serial_detail>>(serialDetails);
            foreach (var item in details)
            {
                item.SERIAL_STATUS = 20;
                item.SERIAL_GUID = CommonMethod.GenerateGUID();
                item.RECEIPT_ID = receiptId;
                item.RECEIPT_LINE_ID = LineId;
                item.PACK_QTY = LpnPackQty;
                item.CREATED_BY = item.UPDATED_BY = null;
                item.CREATED_DATE = item.UPDATED_DATE = null;
                baseService.AutoFillModelData(item);
            }
            repo.BatchInsert(details.ToArray());
        }

        /// <summary>
        /// 根据外部批次，从之前已到货且有生产日期的收货明细取生产日期，并赋值给序列号
        /// </summary>
        private void FillProduceDate()
        {
            // This takes the most recent history row with the same external lot and a produce date.
            // With no match, the produce date and LOT_ATTR18 are cleared, but the expire date keeps
            // its incoming value.
            var detail = repo.GetQueryableByQuery<receipt_detail_history>(x => x.EXTERNAL_LOT == externalLot && x.PRODUCE_DATE != null, false)
                .OrderByDescending(x => x.CREATED_DATE)
                .FirstOrDefault();
            foreach (var item in serialDetails)
            {
                item.PRODUCE_DATE = detail?.PRODUCE_DATE;
                if (detail != null)
                {
                    item.EXPIRE_DATE = detail.EXPIRE_DATE;
                }
                item.LOT_ATTR18 = detail?.LOT_ATTR18;
            }
            
        }

        private void FillTemperature(receipt_detail_udf detail)
        {
            // Takes the newest history row whose RDH_UDF1 equals the spec. The new line keeps the
            // base line's temperatures when there is no such row or a value is empty.
            var history = repo.GetQueryableByQuery<receipt_detail_history>(x => x.RDH_UDF1 == specs, false)
                .OrderByDescending(x => x.CREATED_DATE)
                .FirstOrDefault();

            if (history == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(history.RDH_UDF4))
            {
                detail.RD_UDF17 = history.RDH_UDF4;//上限温度
            }
            if (!string.IsNullOrEmpty(history.RDH_UDF5))
            {
                detail.RD_UDF18 = history.RDH_UDF5;//下限温度
            }
        }

        private receipt_detail GetBaseReceiptDetail()
        {
            var query = repo.GetQueryableByQuery<v_receipt_detail_list>(x => x.RECEIPT_ID == receiptId &&
                                                                            x.RD_UDF10 == specs &&
                                                                            x.RECEIPT_STATUS_SC == ReceiptStatus.Arrival &&
                                                                            string.IsNullOrEmpty(x.RD_UDF5), false);
            //销退需根据批号创建明细
            if (IsReturnOrder)
            {
                query = query.Where(x => x.EXTERNAL_LOT == externalLot);
            }
            var lineId = query.ToList()
                .Where(x => GetUnReceiveQty(x) >= SerialNoQty)
                .OrderBy(x => x.LINE_ID)
                .FirstOrDefault()
                ?.LINE_ID;
            if (lineId != null)
            {
                return repo.GetByID<receipt_detail>(receiptId, lineId);
            }
            return null;
        }

        private void CheckOrderExist()
        {
            if (relatedData.GetOrder() == null)
            {
                throw new BusinessException($"订单{receiptId}不存在或已被删除");
            }
        }

        private void CheckQtyIsMore()
        {
            // A null base line means no unscanned line of this spec can take the scanned quantity.
            if (BaseReceiptDetail == null || BaseReceiptDetail.EXPECTED_QTY < SerialNoQty)
            {
                throw new BusinessException($"规格{specs}扫描序列号数量大于可收货数量");
            }
        }

        private void CheckSkuIsSerial()
        {
            // The base line's SKU must have a sku_rule with IS_SERIAL "Y" for its owner.
            if (!repo.GetQueryableByQuery<sku_rule>(x => x.OWNER_ID == BaseReceiptDetail.OWNER_ID && x.SKU_ID == BaseReceiptDetail.SKU_ID && x.IS_SERIAL == "Y", false).Any())
            {
                throw new BusinessException($"货品{BaseReceiptDetail.SKU_ID}不是序列号货品");
            }
        }

        private void CheckSerialNoAlreadyExist()
        {
            var serialNos = serialDetails.Select(x => x.SERIAL_NO).ToList();
            // A serial is rejected if it already exists on a receipt serial row whose status is
            // not Received. It is also rejected if it exists anywhere in inventory serials.
            if (repo.GetQueryableByQuery<receipt_serial_detail>(x => serialNos.Contains(x.SERIAL_NO) &&
            x.SERIAL_STATUS != ReceiptSerialStatus.Received, false).Any())
            {
                throw new BusinessException("序列号已存在");
            }
            if (repo.GetQueryableByQuery<inv_serial>(x => serialNos.Contains(x.SERIAL_NO), false).Any())
            {
                throw new BusinessException("序列号已存在");
            }
        }

        private void CheckLpnPackQtyMoreZero() {
            // A pack without an LPN quantity would move zero units per serial, so the batch is
            // refused.
            if (LpnPackQty <= 0)
            {
                throw new BusinessException($"包装代码{BaseReceiptDetail.PACK_ID}没有维护托栈板数量");
            }
        }
    }
}
