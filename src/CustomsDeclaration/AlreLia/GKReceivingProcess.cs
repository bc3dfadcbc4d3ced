using Quantum.Extension;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Tool;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.CustomsDeclaration.AlreLia.CommonCode;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{ /// <summary>
  /// 收货事务
  /// </summary>
    public partial class GKReceivingProcess : AppServiceBase
    {
        public GKReceivingProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            repo = unity.Resolve<CrudRepositoryBase>();
            serialServiceNew = unity.Resolve<SerialServiceNew>();
            relatedData = unity.Resolve<CacheReceiptRelatedData>();
            cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        private CrudRepositoryBase repo;
        private ReceivingProcessor receivingProcessor;
        private SerialServiceNew serialServiceNew;
        private CacheReceiptRelatedData relatedData;
        private CacheOwnerInfo cacheOwnerInfo;
        private String receiptId;

        List<receipt_detail_history> rdhs;

        List<v_receipt_detail_list> reverseDetails;
        //打印数据
        public List<String> PrintGuids { get; set; }
        public List<string> PrintLpnIds { get; set; }
        //生成搬运任务数据
        private List<String> GenerateTaskGuids { get; set; }

        List<v_receipt_detail_list> receiptDetails;
        public List<v_receipt_detail_list> ReceiptDetails
        {
            get
            {
                // This is loaded once per instance and then reused. Init does not reset it, so
                // each receipt needs a new instance.
                if (receiptDetails == null)
                {
                    receiptDetails = GetReceiptDetails();
                }
                return receiptDetails;
            }
        }

        /// <summary>
        /// 初始化实例
        /// </summary>
        /// <param name="receiptId"></param>
        public void Init(String receiptId)
        {
            this.receiptId = receiptId;
            // Registering the receipt here lets the relatedData calls in the checks and
            // preparation steps resolve against this receipt.
            relatedData.Register(receiptId);
            reverseDetails = new List<v_receipt_detail_list>();
        }

#if CANNOT_COMPILE // called only by the uncalled AlreLiaService.GKReceiving; Arrival, Receiving and SaveMessage (which event it saves) are written nowhere in the tree
        /// <summary>
        /// 执行收货事务
        /// </summary>
        public void Execute()
        {
            // The checks must run before ProhibitCommit and the booking steps, so a failing check
            // throws before anything is written. ReceiptDetails is loaded by the first check, and
            // that load also fills reverseDetails, which CheckAppointmentAllScan reads next.
            CheckDetailExist();
            CheckAppointmentAllScan();
            CheckPackageQtyIsMatch();
            CheckHasAbnormal();
            UnitOfWorkWrap.ProhibitCommit();
            Arrival();
            Receiving();
            ClearTobeReceivedQty();
            SetPrintIds();
            SaveMessage();
            this.Commit(delegate
            {
                new TaskContextWithWh(this.Unity).RunAsync(delegate
                {
                });
            });
        }
#endif

        /// <summary>
        /// 生成序列号DTO
        /// </summary>
        /// <returns></returns>
        private List<SerialDetail> GenerateSerialDetails()
        {

            List<SerialDetail> serialDetails = new List<SerialDetail>();
            List<receipt_serial_detail> serialDetailss = repo.GetByQuery<receipt_serial_detail>(x => x.RECEIPT_ID == receiptId && x.SERIAL_STATUS != 30, true).ToList();

            if (!serialDetailss.Any())
            {
                return serialDetails;
            }

            foreach (var item in rdhs)
            {
                serialServiceNew.Init(item.OWNER_ID, item.SKU_ID, item.SKU_OWNER_ID);
                // Serials in status 20 on the same line are used first. Status 30 rows were
                // already excluded by the query above.
                var serialDetailsCache = serialDetailss.Where(x => x.RECEIPT_LINE_ID == item.RECEIPT_LINE_ID && x.SERIAL_STATUS == 20).ToList();
                if (serialDetailsCache.Any())
                {
                    serialDetails.AddRange(serialServiceNew.GenerateDetails(item, serialDetailsCache, null));
                }
                else
                {
                    // For a line added from a scanned appointment that has no serials of its own,
                    // serials are matched by appointment id and SKU instead. Serial numbers
                    // already taken by an earlier line are skipped, so no serial is given out
                    // twice.
                    var reverseDetail = reverseDetails.Find(x => x.LINE_ID == item.RECEIPT_LINE_ID);
                    if (reverseDetail != null)
                    {
                        var serialDetailsReverse = serialDetailss.Where(x => x.LOT_ATTR09 == reverseDetail.LOT_ATTR09 && x.SKU_ID == reverseDetail.SKU_ID && !serialDetails.Any(n => n.SERIAL_NO == x.SERIAL_NO)).ToList();
                        if (serialDetailsReverse.Any())
                        {
                            serialDetails.AddRange(serialServiceNew.GenerateDetails(item, serialDetailsReverse, null));
                        }
                    }
                }
            }
            return serialDetails;
        }

        /// <summary>
        /// 为SKU更新规则和自定义属性
        /// </summary>
        private void PrepareSkus(List<ReceiptDetailHistoryEditDTO> rdhDTOs)
        {
            var order = relatedData.GetOrder();
            var skuIds = rdhDTOs.Select(x => x.SKU_ID).Distinct().ToArray();

            //缓存货品
            cacheOwnerInfo.AddSkus(order.SKU_OWNER_ID, skuIds);
            cacheOwnerInfo.AddSkuRules(order.SKU_OWNER_ID, skuIds);
            cacheOwnerInfo.AddSkuUdfs(order.SKU_OWNER_ID, skuIds);
        }


        private void ClearTobeReceivedQty()
        {
            QueryModel query = new QueryModel();
            query.Items.Add(new ConditionItem
            {
                Field = "RECEIPT_ID",
                Value = receiptId
            });
            query.Items.Add(new ConditionItem
            {
                Field = "LINE_ID",
                Method = QueryMethod.InList,
                Value = rdhs.Select(x => x.RECEIPT_LINE_ID).Distinct().ToList()
            });
            // This clears the pending amount only for lines booked in this run, so lines that were
            // not received keep their RD_UDF5.
            UnitOfWorkWrap.BatchUpdate<receipt_detail_udf>(query, x => new receipt_detail_udf
            {
                RD_UDF5 = null
            });
        }

        private void SetPrintIds()
        {
            PrintLpnIds = new List<string>();
            PrintGuids = new List<string>();
            GenerateTaskGuids = new List<string>();
            foreach (var model in rdhs)
            {
                //没有批次号，打印LPN标签
                if (string.IsNullOrEmpty(model.LOT_ATTR09))
                {
                    if (!PrintLpnIds.Contains(model.LPN_ID))
                    {
                        PrintLpnIds.Add(model.LPN_ID);
                    }
                    continue;
                }
                //包装货品工具包 且 不正常，打印标签
                if (model.LOT_ATTR09.StartsWith("G") && model.SKU_PROPERTY != "OK")
                {
                    PrintGuids.Add(model.GUID);
                }
                else
                {
                    GenerateTaskGuids.Add(model.GUID);
                }
            }
        }
        List<v_receipt_detail_list> GetReceiptDetails()
        {
            // Only lines whose RD_UDF5 parses as a decimal count as pending receipt; blank or
            // non-numeric values are dropped here, so the later ToDecimal sums only see parseable
            // text.
            var list = repo.GetByQuery<v_receipt_detail_list>(x => x.RECEIPT_ID == receiptId && !string.IsNullOrEmpty(x.RD_UDF5), true, true).Where(x => decimal.TryParse(x.RD_UDF5, out decimal n)).ToList();
            var appointmentIds = repo.GetQueryableByQuery<receipt_appointment_detail>(x => x.RECEIPT_ID == receiptId && x.APPOINTMENT_UDF1 == "Y", false).Select(x => x.APPOINTMENT_ID).Distinct().ToList();
            if (appointmentIds.Any())
            {
                // Lines of a fully scanned appointment (APPOINTMENT_UDF1 is "Y") that are still
                // status 10 with no pending amount are pulled in as well; LOT_ATTR09 holds the
                // appointment id for these lines.
                reverseDetails = repo.GetByQuery<v_receipt_detail_list>(x => x.RECEIPT_ID == receiptId && x.RECEIPT_STATUS_SC == 10 && appointmentIds.Contains(x.LOT_ATTR09) && string.IsNullOrEmpty(x.RD_UDF5), true, true);
                if (reverseDetails.Any())
                {
                    // These lines get their whole expected quantity as the pending amount, so an
                    // expected 12 becomes RD_UDF5 "12" and they are received in full.
                    reverseDetails.ForEach(x => x.RD_UDF5 = Convert.ToString(x.EXPECTED_QTY));
                    list.AddRange(reverseDetails);
                }
            }

            return list;
        }
        /// <summary>
        /// 检查是否有待收货明细
        /// </summary>
        void CheckDetailExist()
        {
            if (!ReceiptDetails.Any())
            {
                throw new BusinessException("没有可收货明细");
            }
        }
#if CANNOT_COMPILE // called only by Execute (left out above); GetPackageExpectedQtyMap and GetPackageAbnormalQtyMap are written nowhere in the tree
        /// <summary>
        /// 检查包装货品收货量+异常量与预期量是否一致
        /// </summary>
        void CheckPackageQtyIsMatch()
        {

            var packageGroups = ReceiptDetails.Where(x => !string.IsNullOrEmpty(x.LOT_ATTR09)).ToList();
            if (!packageGroups.Any())
            {
                return;
            }
            var expectedMap = GetPackageExpectedQtyMap();
            var abnormalMap = GetPackageAbnormalQtyMap();
            foreach (var item in packageGroups.GroupBy(x => x.LOT_ATTR09))
            {
                // Lines with RD_UDF4 "Y" are left out of the arrival total. For example, 8 arrived
                // plus 2 abnormal must equal an expected 10, or the receipt is rejected.
                var arrivalQty = item.Where(x => x.RD_UDF4 != "Y").Sum(x => x.RD_UDF5.ToDecimal());
                // A package with no entry in either map counts as 0, so an unknown package only
                // passes when its arrival total is also 0.
                var expectedQty = expectedMap.GetValueOrDefault(item.Key);
                var abnormalQty = abnormalMap.GetValueOrDefault(item.Key);
                if (expectedQty != arrivalQty + abnormalQty)
                {
                    throw new BusinessException($"{GetPackageType(item.Key)}" + item.Key + "收货量+异常量和预期量不一致");
                }
            }
        }
#endif
        private string GetPackageType(string lotAttr09)
        {
            // Returns an empty string for null or an unknown prefix, which leaves only the package
            // number in the error message.
            if (lotAttr09 == null)
            {
                return string.Empty;
            }
            if (lotAttr09.StartsWith("D"))
            {
                return "钉盒";
            }
            if (lotAttr09.StartsWith("H"))
            {
                return "耗材包";
            }
            if (lotAttr09.StartsWith("G"))
            {
                return "工具包";
            }
            return string.Empty;
        }

        void CheckHasRdhs(List<ReceiptDetailHistoryEditDTO> rdhDTOs)
        {
            if (!rdhDTOs.Any())
            {
                throw new BusinessException("没有可收货明细");
            }
        }

        void CheckAppointmentAllScan()
        {
            // reverseDetails is only non-empty after ReceiptDetails has been loaded, so this check
            // relies on CheckDetailExist running first.
            if (reverseDetails.Any())
            {
                var appointIds = reverseDetails.Select(x => x.LOT_ATTR09).Distinct().ToList();
                if (repo.GetQueryableByQuery<receipt_appointment_detail>(x => x.RECEIPT_ID == receiptId && appointIds.Contains(x.APPOINTMENT_ID) && x.APPOINTMENT_UDF1 != "Y", false).Any())
                {
                    throw new BusinessException("存在未扫描完的预约明细");
                }
            }
        }

        void CheckHasAbnormal()
        {
            // R_UDF18 links the receipt to an abnormal work order. With no link, or when the order
            // is not in the New status, receipt is not blocked.
            var abnormalId = relatedData.GetUdf()?.R_UDF18;
            if (string.IsNullOrEmpty(abnormalId))
            {
                return;
            }
            var abnormalOrder = repo.GetByID<abnormal_work_order>(abnormalId);
            if (abnormalOrder?.ABNORMAL_STATUS_SC == AbnormalStatus.New)
            {
                var skuIds = ReceiptDetails.Select(x => x.SKU_ID).Distinct().ToList();

                //只需检测 收货单对应的 skuId
                var hasAbnormalSku = repo.GetQueryableByQuery<abnormal_work_order_detail>(x => x.ABNORMAL_WORK_ORDER_ID == abnormalId && skuIds.Contains(x.SKU_ID), false).Any();
                if (hasAbnormalSku)
                {
                    throw new BusinessException("存在未结案的异常工单");
                }
            }
        }
    }
}
