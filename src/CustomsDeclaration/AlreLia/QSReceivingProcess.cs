using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.CommonModels.ModelCommon;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.RESTful;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Validate;
using SCM.Contract.Configration;
using SCM.Contract.TMS7.IService;
using SCM.Contract.WMS7.Model;
using SCM.Contract.WMS7.Param;
using SCM.Contract.WMS7.PlanMessage;
using SCM.RoleManage.DTO;
using SCM.WMS7.Common;
using SCM.WMS7.Common.ErrorResource.ResourceWms;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.KeyValue;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.MessageProcessor;
using SCM.WMS7.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Proxy.ThirdParty.Transportation;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.ProcessModule;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.BusinessRule;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceiveProcess;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Event;
using SCM.WMS7.Service.UIQuery;
using SCM.WMS7.Setting.PrintTemplatePara;
using SCM.WMS7.Setting.Setting.Setting;
using SCM.WMS7.TaskDispatcher;
using PELTEZA.Contract.SCMMessage.WMS7;
using PELTEZA.MessageManagement.WMS7;
using PELTEZA.MessageManagement.WMS7.DTO;
using Service.Common.Processor.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public partial class QSReceivingProcess : AppServiceBase
    {
        public QSReceivingProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            repo = unity.Resolve<CrudRepositoryBase>();
            relatedData = unity.Resolve<CacheReceiptRelatedData>();
            cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        private CrudRepositoryBase repo;
        private ReceivingProcessor receivingProcessor;
        private SerialServiceNew serialServiceNew;
        private CacheReceiptRelatedData relatedData;
        private CacheOwnerInfo cacheOwnerInfo;
        private string receiptId;
        private DTO_LOGIN_USER_INFO loginUser;

        private List<v_receipt_detail_list> vreceiptDetails;

        public void Init(string receiptId)
        {
            this.receiptId = receiptId;
            loginUser = UserContext.GetLoginUser();
        }

        /// <summary>
        /// Loaded once per instance on first access; later reads reuse the same list even if the
        /// database changes.
        /// </summary>
        private List<v_receipt_detail_list> VReceiptDetails
        {
            get
            {
                if (vreceiptDetails == null)
                {
                    vreceiptDetails = GetVReceiptDetails();
                }
                return vreceiptDetails;
            }
        }

        private Dictionary<decimal, List<receipt_serial_detail>> receiptSerialDetails;

        /// <summary>
        /// Keyed by RECEIPT_LINE_ID and holding only serials with status 20 on lines in
        /// VReceiptDetails. It is built once and cached, and rows whose RECEIPT_LINE_ID is null
        /// would make Key.Value throw.
        /// </summary>
        public Dictionary<decimal, List<receipt_serial_detail>> ReceiptSerialDetails
        {

            get
            {
                if (receiptSerialDetails == null)
                {
                    var lineIds = VReceiptDetails.Select(x => x.LINE_ID).ToList();
                    receiptSerialDetails = repo.GetByQuery<receipt_serial_detail>(x => x.RECEIPT_ID == receiptId && lineIds.Contains(x.RECEIPT_LINE_ID.Value) && x.SERIAL_STATUS == 20, true, false).GroupBy(x => x.RECEIPT_LINE_ID).ToDictionary(x => x.Key.Value, x => x.ToList());
                }
                return receiptSerialDetails;
            }
        }

        /// <summary>
        /// All SKUs are registered under the order's SKU owner, so the rows are expected to share
        /// that owner. Registering SKUs, rules and udfs up front means later cache reads such as
        /// GetSku and GetSkuUdf can find them.
        /// </summary>
        private void RegisterSkus(List<ReceiptDetailHistoryEditDTO> rdhs)
        {
            receipt order = relatedData.GetOrder();
            string[] skuIds = rdhs.Select(x => x.SKU_ID).Distinct().ToArray();
            cacheOwnerInfo.AddSkus(order.SKU_OWNER_ID, skuIds);
            cacheOwnerInfo.AddSkuRules(order.SKU_OWNER_ID, skuIds);
            cacheOwnerInfo.AddSkuUdfs(order.SKU_OWNER_ID, skuIds);
        }

        private void FillRdhCaseId(List<ReceiptDetailHistoryEditDTO> rdhs)
        {
            foreach (var rdh in rdhs)
            {
                if (ReceiptSerialDetails.ContainsKey(rdh.RECEIPT_LINE_ID))
                {
                    // A line gets the CASE_ID of its first serial; other serials on the same line
                    // may carry different case ids.
                    rdh.CASE_ID = ReceiptSerialDetails[rdh.RECEIPT_LINE_ID].First().CASE_ID;
                }
            }
        }

        private List<SerialDetail> GenerateSerialDetails(List<receipt_detail_history> rdhs)
        {
            //按行，序列号数量已经判断过，不需要再判断
            var serialDetails = new List<SerialDetail>();
            // The per-line serial count check is done elsewhere, so no count check is made here.
            // With no pending serials, rows are not scanned.
            if (ReceiptSerialDetails.Count() == 0) return serialDetails;

            foreach (var rdh in rdhs)
                if (ReceiptSerialDetails.ContainsKey(rdh.RECEIPT_LINE_ID))
                    serialDetails.AddRange(GenerateDetails(rdh, ReceiptSerialDetails[rdh.RECEIPT_LINE_ID]));

            return serialDetails;
        }

        /// <summary>
        /// 生成合格品序列号
        /// </summary>
        /// <param name="rdh"></param>
        /// <param name="receiptSerialDetails"></param>
        /// <param name="udf"></param>
        /// <returns></returns>
        public List<SerialDetail> GenerateDetails(receipt_detail_history rdh, List<receipt_serial_detail> receiptSerialDetails, UDFSettingDTO udf = null)
        {
            var serialDetails = new List<SerialDetail>();
            string skuName = cacheOwnerInfo.GetSku(rdh.OWNER_ID, rdh.SKU_ID, false)?.SKU_NAME;
            foreach (var item in receiptSerialDetails)
            {
                var serialDetail = AutoMapperTool.Map<receipt_detail_history, SerialDetail>(rdh);
                serialDetail.SERIAL_NO = item.SERIAL_NO;
                serialDetail.REFERENCE_GUID = rdh.GUID;
                serialDetail.OWNER_ID = rdh.OWNER_ID;
                serialDetail.SKU_ID = rdh.SKU_ID;
                serialDetail.SKU_NAME = skuName;
                serialDetail.LOT = AutoMapperTool.Map<receipt_detail_history, LotAttributeDTO>(rdh);
                // Each serial keeps its own CASE_ID in the inventory key, while the lot, location
                // and LPN come from the history row.
                serialDetail.INV = new InvKeyDTO(rdh.LOT, rdh.LOC, rdh.LPN_ID, item.CASE_ID);
                serialDetail.INV.KEY_LOT = rdh.KEY_LOT;
                // A PACK_QTY that is null, zero or negative becomes 1, e.g. null becomes 1 and 6
                // stays 6.
                serialDetail.PACK_QTY = item.PACK_QTY > 0 ? item.PACK_QTY.Value : 1;
                serialDetail.UDF = udf;

                serialDetails.Add(serialDetail);
            }

            return serialDetails;
        }

        private List<v_receipt_detail_list> GetVReceiptDetails()
        {
            List<v_receipt_detail_list> list = new List<v_receipt_detail_list>();

            var data = repo.GetByQuery<v_receipt_detail_list>(x => x.RECEIPT_ID == receiptId && x.RECEIPT_STATUS_SC < ReceiptStatus.Received, true, true);
            if (data.Any())
            {
                // Keeps only lines this user created that still have a pending quantity in RD_UDF5
                // above zero, e.g. "0" or an empty value is left out. Lines are filtered in memory
                // after the query runs.
                list = data.Where(x => x.CREATED_BY == loginUser.UserID && x.RD_UDF5.ToDecimal() > 0).ToList();
            }
            return list;
        }

        /// <summary>
        /// Returns only the lines whose SKU has one of the two listed product types in SKU_UDF5;
        /// the result is empty if none match. Empty details makes First() throw.
        /// </summary>
        private List<v_receipt_detail_list> GenerateInvisalignReceiptDetails(List<v_receipt_detail_list> details)
        {
            //隐适美产品的处理，预期到货量取客提货量 - 实收数量
            List<v_receipt_detail_list> receiptDetails = new List<v_receipt_detail_list>();
            string ownerId = details.First().OWNER_ID;
            List<string> skuIds = details.Select(x => x.SKU_ID).Distinct().ToList();
            string[] invisalignTypes = new[] { "隐适美产品", "罗慕产品" };
            List<string> invisalignSkuIds = repo.GetQueryableByQuery<sku_udf>(x => x.OWNER_ID == ownerId && skuIds.Contains(x.SKU_ID) && invisalignTypes.Contains(x.SKU_UDF5), false).Select(x => x.SKU_ID).ToList();
            if (invisalignSkuIds.Any())
            {
                receiptDetails = details.Where(x => invisalignSkuIds.Contains(x.SKU_ID)).ToList();
                foreach (var receiptDetail in receiptDetails)
                {
                    // Overwrites the pending quantity with expected minus received, e.g. expected
                    // 10 and received 4 gives "6". This changes the same objects in the caller's
                    // list.
                    receiptDetail.RD_UDF5 = Convert.ToString(receiptDetail.EXPECTED_QTY - receiptDetail.RECEIVED_QTY);//使用客提货量 - 已实收，虚拟收货完成后该量会减少，手动更新下预期量
                }
            }
            return receiptDetails;
        }

        private void CheckReceiptDetailExist()
        {
            if (!VReceiptDetails.Any())
            {
                throw new BusinessException("没有可收货明细");
            }
        }

#if CANNOT_COMPILE // private, never called; ProcessInBackground is written nowhere in the tree
        private void RunInBackground()
        {
            // ProcessInBackground runs in a task context built from Unity, so it runs apart from
            // the caller's flow.
            TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), ProcessInBackground);
        }
#endif
    }
}
