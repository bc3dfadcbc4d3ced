/*
 * Base for inbound inspection services. A derived class supplies QcType, which picks the
 * IQcProcessService that creates a QC order for a receipt. QC detail rows are built in one of two
 * ways: from a receipt detail plus an inspection DTO, or by copying an existing QC detail for a
 * second inspection. The class also records completed QC history, splits a receipt detail line in
 * two, and runs batch updates keyed on receipt, QC or history identifiers. Inserts and updates go
 * through the base class's UnitOfWorkWrap, and SendMessage hands message sending to a background
 * task context.
 */
using SCM.Contract.WMS7.IService.ConvertValue;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.WorkTaskManager;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    /// <summary>
    /// 入库检验
    /// </summary>
    public abstract class BaseInspectionService : AppServiceBase
    {
        protected BaseInspectionService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // The repository is resolved from the work context once, at construction. CreateQc
            // uses it to look up an existing QC order.
            _repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 仓储对象(保存)
        /// </summary>
        protected CrudRepositoryBase _repo;
        /// <summary>
        /// 入库单相关数据缓存
        /// </summary>
        protected CacheReceiptRelatedData _receiptRelatedData;


        /// <summary>
        /// 质检类型
        /// </summary>
        protected abstract string QcType { get; }

        /// <summary>
        /// 登录用户
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser => Utility.GetLoginUser();


        /// <summary>
        /// 自动填充数据
        /// </summary>
        protected void AutoFillModelData<T>(T oraModel, bool isauto = true, bool isconvertnull = true, OperateInfo operateInfo = null)
        {
            // Passes the context's Unity through to the shared fill routine. The second-inspection
            // CreateQcDetail passes isconvertnull false, right after it clears the audit fields on
            // purpose.
            CommonMethod.AutoFillModelData<T>(oraModel, Unity, isauto, isconvertnull, operateInfo);
        }

        /// <summary>
        /// 检查是否存在
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="details"></param>
        protected void CheckDetailIsExist(string receiptId, List<receipt_detail> details)
        {
            // A receipt with no matching detail rows is a business error, not a silent no-op. The
            // message includes the receipt id so the caller can see which receipt failed.
            if (StringHelper.IsEmpty(details))
            {
                throw new BusinessException(C.R("入库单") + ":" + receiptId + C.R("未查找到符合条件的明细"));
            }
        }

        /// <summary>
        /// 新建Qc
        /// </summary>
        /// <param name="receiptId">入库单Id</param>
        /// <returns>Qc对象</returns>
        protected qc CreateQc(string receiptId)
        {
            // If a qc already has this RECEIPT_ID, it is returned unchanged and the process
            // service is never resolved. Repeated calls for one receipt therefore reuse that order
            // instead of creating another.
            var existQc = _repo.Get<qc>(x => x.RECEIPT_ID == receiptId);

            if (existQc != null)
            {
                return existQc;
            }

            // The implementation is resolved by the QcType name, so each derived service brings
            // its own QC process. Init must run before Create, and Order is read only after
            // Create.
            var service = Unity.Resolve<IQcProcessService>(QcType);

            service.Init(receiptId);

            //创建质检单
            service.Create();

            return service.Order;

        }


        /// <summary>
        /// 创建Qc明细对象
        /// </summary>
        /// <param name="item">入库单明细</param>
        /// <param name="inspectionDetail">入库检验明细DTO</param>
        /// <returns>质检单明细对象</returns>
        protected qc_detail CreateQcDetail(receipt_detail item, ReceiptDetailInspectionDTO inspectionDetail)
        {
            var qcDetail = new qc_detail();
            // The Priority code dictionary is loaded on every call, even when the setting below is
            // off and the dictionary goes unused.
            var priorityConverter = new ConvertSysCode().GetConvertDictionary("Priority");//优先级转换
            // The mapping from the receipt detail runs first and Extend with the inspection DTO
            // runs second. The explicit assignments below come after both, so they win over
            // anything either step copied.
            AutoMapperTool.Map(item, qcDetail);
            qcDetail.Extend(inspectionDetail);

            qcDetail.QCD_UDF1 = item.EXTERNAL_RECEIPT_ID;
            qcDetail.QCD_UDF2 = item.EXTERNAL_LINE_ID.ToString();
            qcDetail.QCD_UDF3 = item.PO_ID;
            qcDetail.QCD_UDF4 = item.PO_LINE_ID.ToString();

            // QCD_UDF5 is filled only when the SYS-Solnoren-10022 switch is on and the inspection
            // detail has a PRIORITY. Otherwise it keeps whatever the mapping gave it.
            if (CacheSysSetting.IsSettingSwitchOn(Unity, "SYS-Solnoren-10022") && inspectionDetail.PRIORITY.IsNotNullOrEmpty())
            {

                Func<string, Dictionary<string, string>, string> ReturnPriority = (key, dic) =>
                {
                    string s = string.Empty;
                    // TryGetValue sets s to null when the key is absent, so an unknown priority
                    // code leaves QCD_UDF5 null.
                    dic.TryGetValue(key, out s);
                    return s;
                };

                // An urgent flag overrides the given priority. For example, IS_URGENT "Y" with
                // PRIORITY "Low" looks up "High"; IS_URGENT "N" with "Low" looks up "Low".
                string priority = inspectionDetail.IS_URGENT == "Y" ? "High" : inspectionDetail.PRIORITY;

                qcDetail.QCD_UDF5 = ReturnPriority(priority, priorityConverter);
            }

            qcDetail.QC_STATUS_SC = QcStatus.New;
            qcDetail.RECEIPT_LINE_ID = item.LINE_ID;
            // Both the QC quantity and the expected quantity are set to the requested inspection
            // quantity, replacing the mapped values.
            qcDetail.QC_QTY = qcDetail.EXPECTED_QTY = inspectionDetail.INSPECTION_QTY;
            AutoFillModelData(qcDetail);
            return qcDetail;
        }








        /// <summary>
        /// 创建Qc明细对象
        /// </summary>
        /// <param name="QcDetail">原质检单明细</param>
        /// <param name="secondaryInspectionDTO">二次检验DTO</param>
        /// <returns>质检单明细对象</returns>
        protected qc_detail CreateQcDetail(qc_detail QcDetail, SecondaryInspectionDTO secondaryInspectionDTO)
        {
            var qcDetail = new qc_detail();

            // Starts as a copy of the original QC detail, so identifiers and SKU data carry over
            // to the second-inspection row.
            qcDetail.Extend(QcDetail);

            qcDetail.QC_STATUS_SC = QcStatus.New;

            // Every property whose name ends in _QTY is zeroed so counts from the first inspection
            // do not carry over. PACK_QTY is skipped because it is a pack factor;
            // AddQcDetailHistory multiplies by it.
            typeof(qc_detail).GetPropertyInfosFromCache()
            .Where(x => x.Name.EndsWith("_QTY") && x.Name != nameof(qc_detail.PACK_QTY))
            .ToList()
            .ForEach(p => p.SetValue(qcDetail, decimal.Zero));

            // Runs after the zeroing loop so the second-inspection quantity is not overwritten.
            qcDetail.QC_QTY = qcDetail.EXPECTED_QTY = secondaryInspectionDTO.INSPECTION_QTY;

            // Audit fields, UDF5 and the EDI sync flag are reset so the copy looks like a new,
            // unsynced row. The fill below runs with isconvertnull false.
            qcDetail.CREATED_DATE = qcDetail.UPDATED_DATE = null;
            qcDetail.CREATED_BY = qcDetail.UPDATED_BY = null;
            qcDetail.QCD_UDF5 = null;
            qcDetail.IS_EDI_SYNC_FLG = "N";
            AutoFillModelData(qcDetail, isconvertnull: false);
            return qcDetail;
        }

        /// <summary>
        /// 新增质检单历史记录
        /// </summary>
        /// <param name="qcdetailmodel"></param>
        /// <param name="qty"></param>
        /// <param name="skuProperty"></param>
        /// <param name="remark"></param>
        /// <param name="externalId"></param>
        protected void AddQcDetailHistory(qc_detail qcdetailmodel, decimal qty, string skuProperty, string remark, string externalId)
        {
            // A zero or negative quantity writes no history record and raises no error.
            if (qty <= 0)
            {
                return;
            }

            qc_detail_history qcDetailHistoryModel = new qc_detail_history();

            // The mapper's result replaces the empty instance created just above.
            qcDetailHistoryModel = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(qcdetailmodel);

            qcDetailHistoryModel.GUID = Guid.NewGuid().ToString("N");

            qcDetailHistoryModel.STATUS_SC = QcStatus.Complete;//已完成

            qcDetailHistoryModel.Extend(qcdetailmodel, "TO_");

            qcDetailHistoryModel.IS_SKIP_QC = "N";
            qcDetailHistoryModel.QC_BY = LoginUser.UserID;
            qcDetailHistoryModel.QC_DATE = DateTime.Now;

            qcDetailHistoryModel.SKU_PROPERTY = skuProperty;
            // The result code is the same value as the SKU property passed in.
            qcDetailHistoryModel.QC_RESULT_SC = skuProperty;
            // QC_QTY is qty multiplied by the detail's PACK_QTY. For example, qty 3 with PACK_QTY
            // 12 records 36.
            qcDetailHistoryModel.QC_QTY = qty * qcdetailmodel.PACK_QTY;

            qcDetailHistoryModel.QC_HISTORY_FROM = "10";

            qcDetailHistoryModel.REMARK = remark;
            qcDetailHistoryModel.EXTERNAL_RECEIPT_ID = externalId;
            qcDetailHistoryModel.UDF2 = qcdetailmodel.QCD_UDF6;
            AutoFillModelData(qcDetailHistoryModel);

            //检查数量
            qcDetailHistoryModel.CheckQty();

            // The insert happens only after CheckQty has run on the fully filled record.
            UnitOfWorkWrap.Insert(qcDetailHistoryModel);
        }

        /// <summary>
        /// 分拆入库单明细
        /// </summary>
        /// <param name="redeiptDetail"></param>
        /// <param name="skuProperty"></param>
        /// <param name="qty"></param>
        /// <param name="LineId"></param>
        protected void ReceiptDetailSplit(v_receipt_detail_list redeiptDetail, string skuProperty, decimal qty, decimal LineId)
        {
            receipt_detail newReceiptDetail = new receipt_detail();
            // The original line keeps the remainder. For example, EXPECTED_QTY 10 split with qty 4
            // leaves 6 on the original line, and its totals become unit weight, volume and price
            // times 6.
            var lastReceiptQty = newReceiptDetail.EXPECTED_QTY = redeiptDetail.EXPECTED_QTY - qty;
            newReceiptDetail.TOTAL_GROSS_WGT = (redeiptDetail.GROSS_WGT ?? 0) * lastReceiptQty;
            newReceiptDetail.TOTAL_NET_WGT = (redeiptDetail.NET_WGT ?? 0) * lastReceiptQty;
            newReceiptDetail.TOTAL_VOLUME = (redeiptDetail.VOLUME ?? 0) * lastReceiptQty;
            newReceiptDetail.TOTAL_AMOUNT = (redeiptDetail.UNIT_PRICE ?? 0) * lastReceiptQty;
            //更新入库原单行数据
            UpdateReceiptDetail(redeiptDetail, newReceiptDetail);
            // The original line's RD_UDF10 is set to "0", while the new line below gets the split
            // quantity as text.
            UpdateReceiptDetail(redeiptDetail, new receipt_detail_udf() { RD_UDF10 = "0" });
            // The view row is mapped to an edit DTO and deep-copied, so the changes below do not
            // touch redeiptDetail.
            var rdDetailforNew = CopyTool.DeepCopyByBinary(WmsAutoMapper.Mapper.Map<v_receipt_detail_list, ReceiptDetailEditDTO>(redeiptDetail));
            // The caller supplies the new line id. Nothing here checks whether that id is already
            // used on the receipt.
            rdDetailforNew.LINE_ID = LineId;
            rdDetailforNew.SKU_PROPERTY = skuProperty;
            rdDetailforNew.EXPECTED_QTY = qty;
            rdDetailforNew.RD_UDF10 = qty.ToString();
            // Totals for the new line are unit values times the split quantity. Missing unit
            // values count as 0.
            rdDetailforNew.TOTAL_GROSS_WGT = (rdDetailforNew.GROSS_WGT ?? 0) * qty;
            rdDetailforNew.TOTAL_NET_WGT = (rdDetailforNew.NET_WGT ?? 0) * qty;
            rdDetailforNew.TOTAL_VOLUME = (rdDetailforNew.VOLUME ?? 0) * qty;
            rdDetailforNew.TOTAL_AMOUNT = (rdDetailforNew.UNIT_PRICE ?? 0) * qty;
            var receiptDetailForNew = WmsAutoMapper.Mapper.Map<ReceiptDetailEditDTO, receipt_detail>(rdDetailforNew);
            var receiptDetailudfForNew = WmsAutoMapper.Mapper.Map<ReceiptDetailEditDTO, receipt_detail_udf>(rdDetailforNew);
            var receiptDetaillotForNew = WmsAutoMapper.Mapper.Map<ReceiptDetailEditDTO, receipt_detail_lot>(rdDetailforNew);
            // The detail, UDF and lot rows are each filled with isconvertnull false, the same way
            // the second-inspection QC detail is filled.
            CommonMethod.AutoFillModelData<receipt_detail>(receiptDetailForNew, Unity, true, false, null);
            CommonMethod.AutoFillModelData<receipt_detail_udf>(receiptDetailudfForNew, Unity, true, false, null);
            CommonMethod.AutoFillModelData<receipt_detail_lot>(receiptDetaillotForNew, Unity, true, false, null);
            // The owner is copied from the view's OWNER_ID onto both the detail and lot rows, and
            // CIQ1 is cleared on the new detail only.
            receiptDetailForNew.SKU_OWNER_ID = redeiptDetail.OWNER_ID;
            receiptDetailForNew.CIQ1 = null;
            receiptDetaillotForNew.SKU_OWNER_ID = redeiptDetail.OWNER_ID;
            // Three rows are inserted for the new line: detail, UDF and lot, all carrying the same
            // receipt id and line id.
            UnitOfWorkWrap.Insert(receiptDetailForNew);
            UnitOfWorkWrap.Insert(receiptDetailudfForNew);
            UnitOfWorkWrap.Insert(receiptDetaillotForNew);
        }



        /// <summary>
        /// 更新入库单明细
        /// </summary>
        /// <param name="receiptDetail"></param>
        /// <param name="updateModel"></param>
        protected void UpdateReceiptDetail<T>(object receiptDetail, T updateModel) where T : class
        {
            // receiptDetail is read through dynamic, so any object with RECEIPT_ID and LINE_ID
            // properties works. If either property is missing, the call fails at runtime with a
            // binder error. T chooses the table being updated, which is why ReceiptDetailSplit can
            // update both receipt_detail and receipt_detail_udf with the same method.
            UnitOfWorkWrap.BatchUpdate<T>(new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem
                    {
                        Field = nameof(receipt_detail.RECEIPT_ID),
                        Method = QueryMethod.Equal,
                        Value = ((dynamic)receiptDetail).RECEIPT_ID
                    },
                    new ConditionItem
                    {
                        Field = nameof(receipt_detail.LINE_ID),
                        Method = QueryMethod.Equal,
                        Value = ((dynamic)receiptDetail).LINE_ID
                    }
               }
            }, updateModel);
        }

        /// <summary>
        /// 更新质检单历史记录
        /// </summary>
        /// <param name="qcDetailHostory"></param>
        ///  <param name="updateModel"></param>
        protected void UpdateQcDetailHistory(qc_detail_history qcDetailHostory, qc_detail_history updateModel)
        {
            // History rows are matched on GUID alone, the value AddQcDetailHistory generates for
            // each record.
            UnitOfWorkWrap.BatchUpdate(new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem
                    {
                        Field = nameof(qc_detail_history.GUID),
                        Method = QueryMethod.Equal,
                        Value = qcDetailHostory.GUID
                    }
               }
            }, updateModel);

        }

        /// <summary>
        /// 更新质检单明细
        /// </summary>
        /// <param name="qcDetail"></param>
        /// <param name="updateModel"></param>
        protected void UpdateQcDetail(qc_detail qcDetail, qc_detail updateModel)
        {
            // A QC detail is matched on QC_ID together with LINE_ID, so only that one line of the
            // order is updated.
            UnitOfWorkWrap.BatchUpdate(new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem
                    {
                        Field = nameof(qc_detail.QC_ID),
                        Method = QueryMethod.Equal,
                        Value = qcDetail.QC_ID
                    },
                     new ConditionItem
                    {
                        Field = nameof(qc_detail.LINE_ID),
                        Method = QueryMethod.Equal,
                        Value = qcDetail.LINE_ID
                    }
                }
            }, updateModel);
        }

        #region 后台异步任务

        /// <summary>
        /// 发送异常消息
        /// </summary>
        protected void SendMessage()
        {
            // The send runs through RunAsync with a context built from the current Unity. The
            // message logic works with that context, not with this service's unit of work.
            new TaskContextWithWh(Unity).RunAsync(c =>
            {
                //发送消息
                AppServiceCommon.SendMessage(c);
            });
        }

        #endregion
    }
}
