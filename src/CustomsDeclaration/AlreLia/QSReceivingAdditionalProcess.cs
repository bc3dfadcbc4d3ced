/*
 * Runs follow-up work on a batch of receipt history rows. Init builds two lookups: serial numbers
 * grouped by reference GUID, and receipt detail lines keyed by LINE_ID. Exceute then clears
 * RD_UDF5 on the affected detail udf rows, copies two temperature values from each row's receipt
 * line onto the row and its cached SKU udf, and saves one IN_POST_RECEIVING message per row. Init
 * must run before Exceute, because UpdateTemperature reads receiptDetailMap.
 */
using Quantum.Framework;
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
using SCM.WMS7.Common.Constant;
using SCM.WMS7.Common.ErrorResource.ResourceWms;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.KeyValue;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.MessageProcessor;
using SCM.WMS7.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Proxy.ThirdParty.Transportation;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.BusinessRule;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.UIQuery;
using SCM.WMS7.Setting.PrintTemplatePara;
using SCM.WMS7.Setting.Setting.Setting;
using SCM.WMS7.TaskDispatcher;
using PELTEZA.Contract.SCMMessage.WMS7;
using PELTEZA.MessageManagement.WMS7;
using PELTEZA.MessageManagement.WMS7.DTO;
using System.Collections.Generic;
using System.Linq;
 

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public partial class QSReceivingAdditionalProcess : IDataProcessor<receipt_detail_history>
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private CacheOwnerInfo cacheOwnerInfo;
        /// <summary>
        /// Serial numbers grouped by REFERENCE_GUID, built in Init.
        /// </summary>
        private Dictionary<string, List<string>> rdhSerials;
        /// <summary>
        /// Receipt detail lines keyed by LINE_ID; UpdateTemperature looks up each history row's
        /// RECEIPT_LINE_ID here.
        /// </summary>
        private Dictionary<decimal, v_receipt_detail_list> receiptDetailMap;

        public QSReceivingAdditionalProcess(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, CacheOwnerInfo cacheOwnerInfo)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.cacheOwnerInfo = cacheOwnerInfo;
        }

        public void Init(List<v_receipt_detail_list> receiptDetails, List<SerialDetail> serialDetails)
        {
            // A null serialDetails list gives an empty dictionary instead of throwing.
            rdhSerials = serialDetails?.GroupBy(x => x.REFERENCE_GUID).ToDictionary(x => x.Key, x => x.Select(a => a.SERIAL_NO).ToList()) ?? new Dictionary<string, List<string>>();
            // Two lines with the same LINE_ID make ToDictionary throw, and a null receiptDetails
            // list throws as well.
            receiptDetailMap = receiptDetails.ToDictionary(x => x.LINE_ID, x => x);
        }

        public void Exceute(List<receipt_detail_history> data)
        {
            // Temperatures come from the lines loaded in Init, so clearing RD_UDF5 in the database
            // first does not change them.
            ResetTobeReceivedQty(data);
            UpdateTemperature(data);
            SaveMessage(data);
        }

        public void ResetTobeReceivedQty(List<receipt_detail_history> data)
        {
            var queryModel = new QueryModel();
            // First() throws on an empty list, and the filter uses only the first row's
            // RECEIPT_ID, so every row in the batch is taken to belong to that receipt.
            queryModel.Items.Add(new ConditionItem() { Field = "RECEIPT_ID", Value = data.First().RECEIPT_ID });
            queryModel.Items.Add(new ConditionItem() { Field = "LINE_ID", Method = QueryMethod.In, Value = data.Select(x => x.RECEIPT_LINE_ID).Distinct().ToList() });
            // Sets RD_UDF5 to null on every receipt_detail_udf row that matches the receipt and
            // lines, in one batch update.
            unitOfWork.BatchUpdate<receipt_detail_udf>(queryModel, x => new receipt_detail_udf { RD_UDF5 = null });
        }

        //保存温度至rdh
        private void UpdateTemperature(List<receipt_detail_history> data)
        {
            foreach (var rdh in data)
            {
                // Throws KeyNotFoundException if a row's line was not in the list passed to Init.
                v_receipt_detail_list receiptDetail = receiptDetailMap[rdh.RECEIPT_LINE_ID];
                // RD_UDF17 goes to RDH_UDF4 and RD_UDF18 goes to RDH_UDF5.
                rdh.RDH_UDF4 = receiptDetail.RD_UDF17;
                rdh.RDH_UDF5 = receiptDetail.RD_UDF18;

                //温度同时存储在sku_udf
                sku_udf skuUdf = cacheOwnerInfo.GetSkuUdf(rdh.SKU_OWNER_ID, rdh.SKU_ID);
                // Writes to the cached sku_udf object; a SKU missing from the cache is skipped
                // without error.
                if (skuUdf != null)
                {
                    skuUdf.SKU_UDF6 = receiptDetail.RD_UDF17;
                    skuUdf.SKU_UDF7 = receiptDetail.RD_UDF18;
                }
            }
        }

        /// <summary>The receiving message (IN_POST_RECEIVING) of each history row, as ReceivingProcessor.SaveMessage saves it.</summary>
        private void SaveMessage(List<receipt_detail_history> data)
        {
            var messageTool = unity.Resolve<SCM.WMS7.Service.Tools.MessageTool>();
            // The event code is registered once, before any log is saved.
            messageTool.RegisterStandardPostEventCode(SCM.WMS7.Service.Tools.StandardPostEventCode.IN_POST_RECEIVING);
            foreach (var history in data)
            {
                // Each row is mapped to an edit DTO and logged under its own GUID and RECEIPT_ID.
                messageTool.SaveStandardPostEventLog(WmsAutoMapper.Mapper.Map<receipt_detail_history, ReceiptDetailHistoryEditDTO>(history), history.GUID, history.RECEIPT_ID);
            }
        }

        private string GetPrintPoint()
        {
            // Looks up the default print point for the logged-in user in the current warehouse
            // under system "WMS".
            QueryUserPrintPoint query = new QueryUserPrintPoint()
            {
                USERINFO_ID = UserContext.GetLoginUser().UserInfoId.ToString(),
                WH_GID = CommonMethod.GetWhGid(unity),
                SYS_ID = "WMS"
            };
            UserPrintPointEditDTO userPrintPoint = SCMRoleManageClinet.GetInstance().GetUserDefPrintPoint(query);
            // With no default print point set, a BusinessException asks the user to set one first.
            if (userPrintPoint == null)
            {
                throw new BusinessException("请先设置默认打印点");
            }
            return userPrintPoint.PRINT_POINT_GID;
        }
    }
}
