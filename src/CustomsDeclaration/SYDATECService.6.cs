using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Microsoft.Extensions.DependencyInjection;
using Dapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.CustomsDeclaration.SYDATEC;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using WMS7.DTO.Common;
using ConditionItem = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem;
using Newtonsoft.Json;
using SCM.WMS7.Model.IModels;
using SCM.Configration.DTO.Query;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using SCM.WMS7.Common.CommonTask;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.ConvertValue;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Edit;
using SCM.CrossPlatFormCustoms.Repository;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.WebApp;
using SCM.Configration.DTO.Command;
using SCM.WMS7.DTO.Command.CCInventory;
using SCM.WMS7.DTO.Enum.CC;
using SCM.WMS7.Service.CustomsManifest.ManifestUtil;
using Member = SCM.WMS7.DTO.CustomsDeclaration.SYDATEC.Member;
using Optional = SCM.WMS7.DTO.CustomsDeclaration.SYDATEC.Optional;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using SCM.Configration.DTO.Command.CC;
using SCM.WMS7.Event;
using SCM.WMS7.Event.Event.CC;
using SCM.WMS7.Event.Event.OMS;
using SCM.WMS7.DTO.Command.QC;
using SCM.WMS7.DTO.Command.Receipt;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.Enum.Wave;
using SCM.WMS7.DTO.Query.CC;
using SCM.WMS7.DTO.Query.Receipt;
using SCM.WMS7.Event.Event.TMS;
using SCM.WMS7.Model.Lof_Model;
using SCM.WMS7.Model.Models.StockUpdate;
using SCM.WMS7.Service.CC;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.ServiceImpl;
using SCM.WMS7.Service.Stockin;
using SCM.WMS7.Service.SyncData.ManifestSyncData.ManifestUtil;
using MassageRefreshItemInventory = SCM.WMS7.Event.Event.CC.MassageRefreshItemInventory;
using ReceiveDetailQueryDTO = SCM.WMS7.DTO.Query.ReceiveDetailQueryDTO;
using ReceiptDetailByClientDTO = SCM.WMS7.DTO.Query.ReceiptDetailByClientDTO;
using v_receipt_detail_byclientQueryDTO = SCM.WMS7.DTO.Query.v_receipt_detail_byclientQueryDTO;
using IPickApiService = SCM.WMS7.Service.QC.IPickApiService;
using IPutawayApiService = SCM.WMS7.Service.QC.IPutawayApiService;
using IReceiptApiService = SCM.WMS7.Service.QC.IReceiptApiService;
using PickDetailByClientDTO = SCM.WMS7.DTO.Api.PickDetailByClientDTO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SYDATECService
    {
        IWmsWorkContext unity;
        Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;

        public List<AttachmentQueryDTO> QrDetailAttachment(string id, string detailIds, string attachmentType)
        {
            var list = new List<AttachmentQueryDTO>();
            // detailIds is a comma list of LINE_IDs compared as strings to LINE_ID.ToString(), so
            // the text must match that formatting exactly; a null detailIds throws.
            var lineIds = detailIds.Split(',').ToList();
            //修改性能,使用include导航属性能太慢
            var qcDetails = _repo.GetByQuery<qc_detail>(g => g.QC_ID == id && lineIds.Contains(g.LINE_ID.ToString()));

            if (!qcDetails.Any()) //无采购入库明细
            {
                return list;
            }

            //收货日志明细id及日志明细
            var receiptLineIds = qcDetails.Select(a => a.RECEIPT_LINE_ID).Distinct().ToList();
            // The lookup assumes all selected QC lines come from one receipt, since only the first
            // line's RECEIPT_ID is used.
            var rDlist = _repo.GetByQuery<receipt_detail_history>(a => a.RECEIPT_ID == qcDetails.First().RECEIPT_ID && receiptLineIds.Contains(a.RECEIPT_LINE_ID));

            if (!rDlist.Any()) //无收货明细日志
            {
                return list;
            }

            // Attachments are stored under the key "WH_ID.RECEIPT_ID"; only the first history
            // row's receipt is queried, matching the single-receipt filter above.
            var name = new List<string>()
            {
                rDlist.First().WH_ID+"."+rDlist.First().RECEIPT_ID
            };
            //查出附件
            var attachmentList = SCMConfigrationClinet.GetInstance().GetQueryAttachmentList(BuildAttentchMentParameters(name));

            var displayNameList = new List<string>();
            foreach (var item in rDlist)
            {
                // The file-name prefix uses only the text after the last '.' in WH_ID; with no
                // '.', LastIndexOf gives -1 and the whole WH_ID is kept.
                string warehouse = item.WH_ID.Substring(item.WH_ID.LastIndexOf(".") + 1);
                // Vendor names are warehouse-EXTERNAL_LOT-SKU_ID-LOT_ATTR01, e.g. "W1-L9-S100-A",
                // while QC names below put VENDOR_ID first and EXTERNAL_LOT last;
                // MatchingAttachment needs exactly these strings.
                string VENDOR = warehouse + "-" + item.EXTERNAL_LOT + "-" + item.SKU_ID + "-" + item.LOT_ATTR01;
                string QC = warehouse + "-" + item.VENDOR_ID + "-" + item.SKU_ID + "-" + item.EXTERNAL_LOT;
                // Any attachmentType other than "vender" or "qc" leaves the name list empty, so
                // the result is always empty.
                if (attachmentType == "vender")
                    displayNameList.Add(VENDOR);
                if (attachmentType == "qc")
                    displayNameList.Add(QC);
            }
            return MatchingAttachment(attachmentList, displayNameList);
        }

        public List<AttachmentQueryDTO> ShippingPickDetailAttachment(string id, string detailIds, string attachmentType)
        {
            var list = new List<AttachmentQueryDTO>();
            var pickIds = detailIds.Split(',').ToList();
            //修改性能,使用include导航属性能太慢
            var request = _repo.GetByQuery<v_shipping_pick_list>(s => s.SHIPPING_ORDER_ID == id && pickIds.Contains(s.PICK_ID));

            if (!request.Any())
            {
                return list;
            }
            // Unlike the other lookups, pick lines may span several receipts, so every distinct
            // "WH_ID.RECEIPT_ID" key is queried.
            var name = request.Select(a => a.WH_ID + "." + a.RECEIPT_ID).Distinct().ToList();


            var attachmentList = SCMConfigrationClinet.GetInstance().GetQueryAttachmentList(BuildAttentchMentParameters(name.ToList()));

            var displayNameList = new List<string>();
            foreach (var item in request)
            {
                string warehouse = item.WH_ID.Substring(item.WH_ID.LastIndexOf(".") + 1);
                string VENDOR = warehouse + "-" + item.EXTERNAL_LOT + "-" + item.SKU_ID + "-" + item.LOT_ATTR01;
                string QC = warehouse + "-" + item.VENDOR_ID + "-" + item.SKU_ID + "-" + item.EXTERNAL_LOT;
                if (attachmentType == "vender")
                    displayNameList.Add(VENDOR);
                if (attachmentType == "qc")
                    displayNameList.Add(QC);
            }
            return MatchingAttachment(attachmentList, displayNameList);
        }

        public List<AttachmentQueryDTO> ReceiptHistoryDetailAttachment(string id, string detailIds, string attachmentType)
        {
            var list = new List<AttachmentQueryDTO>();
            // Here the ids are receipt_detail_history GUIDs, not line numbers.
            var guIds = detailIds.Split(',').ToList();
            //修改性能,使用include导航属性能太慢
            var rDlist = _repo.GetByQuery<receipt_detail_history>(g => g.RECEIPT_ID == id && guIds.Contains(g.GUID));

            if (!rDlist.Any()) //无收货明细日志
            {
                return list;
            }

            var name = new List<string>()
            {
                rDlist.First().WH_ID+"."+rDlist.First().RECEIPT_ID
            };
            //查出附件
            var attachmentList = SCMConfigrationClinet.GetInstance().GetQueryAttachmentList(BuildAttentchMentParameters(name));

            var displayNameList = new List<string>();
            foreach (var item in rDlist)
            {
                string warehouse = item.WH_ID.Substring(item.WH_ID.LastIndexOf(".") + 1);
                string VENDOR = warehouse + "-" + item.EXTERNAL_LOT + "-" + item.SKU_ID + "-" + item.LOT_ATTR01;
                string QC = warehouse + "-" + item.VENDOR_ID + "-" + item.SKU_ID + "-" + item.EXTERNAL_LOT;
                if (attachmentType == "vender")
                    displayNameList.Add(VENDOR);
                if (attachmentType == "qc")
                    displayNameList.Add(QC);
            }
            return MatchingAttachment(attachmentList, displayNameList);
        }
        /// <summary>
        /// Returns the attachments whose display name, stripped of its suffix, appears in
        /// displayNames; attachments whose names are not in the list are dropped.
        /// </summary>
        public List<AttachmentQueryDTO> MatchingAttachment(List<AttachmentQueryDTO> attachmentList, List<string> displayNames)
        {
            var list = new List<AttachmentQueryDTO>();
            foreach (var item in attachmentList)
            {
                string ss = string.Empty;
                // A trailing "(...)" suffix is cut first, so "W1-L9-S100-A(2).pdf" matches as
                // "W1-L9-S100-A"; a '(' at index 0 does not count.
                if (item.DISPLAY_NAME.LastIndexOf("(") > 0)
                {
                    ss = item.DISPLAY_NAME.Substring(0, item.DISPLAY_NAME.LastIndexOf("("));
                }
                else
                {
                    // Without a '(' the extension is cut; a name with neither '(' nor '.' gives
                    // LastIndexOf -1 and Substring throws.
                    ss = item.DISPLAY_NAME.Substring(0, item.DISPLAY_NAME.LastIndexOf("."));
                }
                // Matching is exact and case-sensitive against the built names; an attachment is
                // added at most once even if several lines share its name.
                if (displayNames.Contains(ss))
                {
                    list.Add(item);
                }
            }
            return list;
        }
        /// <summary>
        /// Builds one condition: RELATED_KEY IN the given keys.
        /// </summary>
        public SearchParameters BuildAttentchMentParameters(List<string> relatedKey)
        {
            return new SearchParameters()
            {
                QueryModel =
                {
                    Items=
                    {
                        new ConditionItem()
                        {
                            Field = "RELATED_KEY",
                            Method = QueryMethod.In,
                            Value =relatedKey.ToArray()
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Maps each putaway line to a view and fills RECOMMEND_LOC from the matching task line;
        /// the task must match receipt, receipt line and PT_LINE_ID to the putaway LINE_ID.
        /// </summary>
        public List<PutawayDetailQueryDTO> GeneratePutawayDetail(List<putaway_detail> putawayDetails, List<putaway_task_detail> putawayTaskDetails)
        {
            List<PutawayDetailQueryDTO> list = new List<PutawayDetailQueryDTO>();
            foreach (var item in putawayDetails)
            {

                var putawayDetail = WmsAutoMapper.Mapper.Map<putaway_detail, PutawayDetailQueryDTO>(item);

                var taskDetail = putawayTaskDetails.FirstOrDefault(n => n.RECEIPT_ID == item.RECEIPT_ID
                            && n.RECEIPT_LINE_ID == item.RECEIPT_LINE_ID && n.PT_LINE_ID == item.LINE_ID);

                // With no matching task, RECOMMEND_LOC is left null instead of failing; with
                // several matches only the first is used.
                putawayDetail.RECOMMEND_LOC = taskDetail?.SUGGEST_LOC;
                list.Add(putawayDetail);
            }
            return list;
        }

        /// <summary>
        /// Only lines still in Processing are returned, so finished putaways on the same LPN are
        /// excluded.
        /// </summary>
        public List<putaway_detail> GetPutawayDetailByLpn(string lpnId)
        {
            return _repo.GetByQuery<putaway_detail>(a => a.LPN_ID == lpnId
                                                         && a.PT_STATUS_SC == PutawayStatus.Processing);
        }
        public List<pack_detail> GetPackDetails(List<string> packIds, string packLevel)
        {
            return _repo.GetByQuery<pack_detail>(a => packIds.Contains(a.PACK_ID)
                                                      && a.PACK_LEVEL == packLevel);
        }

        public List<putaway_task_detail> GetPutawayTaskDetailByLpn(string lpnId)
        {
            return _repo.GetByQuery<putaway_task_detail>(t => t.LPN_ID == lpnId
                                                              && t.PT_STATUS_SC == PutawayStatus.Processing);
        }

        /// <summary>
        /// Throws if any selected history row is not marked "紧急"; an empty guIdList matches nothing
        /// and passes.
        /// </summary>
        public void EmergencyUseConfirmValida(string qcId, List<string> guIdList)
        {
            var qcDetail = _repo.GetQueryableByQuery<qc_detail_history>(q => q.QC_ID == qcId && guIdList.Contains(q.GUID)
                                                                             && q.UDF1 != "紧急");
            var isExist = qcDetail.Any();
            if (isExist)
            {
                throw new BusinessException("紧急使用上一节点为审核，不能确认");
            }
        }

        /// <summary>
        /// Allowed only when every selected line is still at QC_STATUS_SC 10; a missing qcId or no
        /// matching lines is an error, not a silent pass.
        /// </summary>
        public void CheckModifyLot(string qcId, List<decimal> lineIds)
        {
            var details = _repo.GetQueryableByQuery<qc_detail>(q => q.QC_ID == qcId && lineIds.Contains(q.LINE_ID));
            if (!details.Any())
            {
                throw new BusinessException("未查到质检明细");
            }

            if (details.Any(a => a.QC_STATUS_SC != 10))
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("已开始质检，不允许修改属性"));
            }
        }
    }
}
