/*
 * Turns a JSON list of receipt-line merges into palletized LPN detail rows for one receipt.
 * MergePalletized first checks the receipt and its process flags, gathering every problem into one
 * message and returning it before any write. It then picks a palletizing rule, first from SKU
 * rules and otherwise from the owner, and generates one pallet or case id for the call. Next it
 * builds and batch-inserts the detail rows, raises each line's palletized quantity and status, and
 * creates missing LPN records. Finally it logs the operation, commits the unit of work and updates
 * the receipt status. SetRecevingLoc stores a location in a field shared across the partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Panda.DynamicWebApi.Attributes;

using Quantum.Entity;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Lang;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IInboundInfoService
    {
        /// <summary>
        /// 栈板入库
        /// </summary>
        /// <param name="mergestr"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public string MergePalletized(string mergestr, string ids,SCM.RoleManage.DTO.WHConfigQueryDTO wh=null)
        {
            var msg = string.Empty;
            // The container is chosen from the warehouse config, and wh is passed by ref so the
            // tool can fill it in; the same wh is passed on to later calls.
            var UnityContainer = UnityTool.GetUnityContainer(ref wh);
            var skuRep = UnityContainer.Resolve<CrudRepository<sku>>();
            var packRep = UnityContainer.Resolve<CrudRepository<pack>>();
            var packDetailRep = UnityContainer.Resolve<CrudRepository<pack_detail>>();
            var receiptrep = UnityContainer.Resolve<CrudRepository<receipt>>();
            var receiptdetailrep = UnityContainer.Resolve<CrudRepository<receipt_detail>>();
            var receiptdetaillotrep = UnityContainer.Resolve<CrudRepository<receipt_detail_lot>>();
            var receiptdetaillpnrep = UnityContainer.Resolve<WMSCrudRepository>();
            var receiptprocess = UnityContainer.Resolve<CrudRepository<receipt_process>>();
            var receiptprocesslist = UnityContainer.Resolve<CrudRepository<receipt_process_list>>();
            var palletrulerep = UnityContainer.Resolve<CrudRepository<palletized_rule>>();
            var ownerRep = UnityContainer.Resolve<CrudRepository<owner>>();
            var uow = UnityContainer.Resolve<WMSUnitOfWork>();
            var commonmethod = UnityContainer.Resolve<Inbound.InboundCommonMethod>();
            var functionService = UnityContainer.Resolve<Inbound.InboundFunction>();
            var lpnRep = UnityContainer.Resolve<CrudRepository<lpn>>();
            var receiptmodel = new receipt();
            // ids is the receipt key used for the receipt, its process record and, with a line
            // number, the receipt details.
            receiptmodel = receiptrep.GetByID(ids);
            var receiptprocessmodel = new receipt_process();

            receiptprocessmodel = receiptprocess.GetByID(ids);
            var receiptprocesslistmodel = new receipt_process_list();

            receiptprocesslistmodel = receiptprocesslist.GetByQuery(d => d.RECEIPT_ID == receiptmodel.RECEIPT_ID && d.EXECUTE_RPSTEP_SC == DTO.Enum.ReceiptStatus.Palletized).FirstOrDefault();
            // A receipt whose process does not have palletizing set to "Y" gets a message; checks
            // append rather than return so that all failures are reported together.
            if (!receiptprocessmodel.IS_RECEIPT_PALLETIZED.Equals("Y"))
            {
                msg = msg + C.R("InboundInfoService_000153") + ";";
            }
            // CheckReceiptStatus reports failure by throwing; the exception text is folded into
            // msg instead of escaping the method.
            try
            {
                functionService.CheckReceiptStatus(UnityContainer,receiptmodel.RECEIPT_ID, DTO.Enum.ReceiptStep.Palletized, false, null);
            }
            catch(Exception ex)
            {
                msg += ex.Message;
            }
            var status = receiptmodel.RECEIPT_STATUS_SC;
            //判断当前状态是否可操作
            if (status.Equals(DTO.Enum.ReceiptStatus.New) && receiptprocessmodel.IS_RECEIPT_ARRIVAL.Equals("Y"))
            {
                msg = msg + C.R("InboundInfoService_000156") + ";";
            }
            // Any collected message stops the call here, before anything is written, and returns
            // the ";"-separated text.
            if (!string.IsNullOrEmpty(msg))
            {
                return msg;
            }
            // Each merge holds RECEIPT_LINE_ID and Merge_QTY, which are converted to decimals
            // below.
            var merges = JsonConvert.DeserializeObject<List<MergeTable>>(mergestr);
            palletized_rule palletrulemodel = null;
            // The first merge line whose SKU rule points to an existing palletized rule decides
            // the rule; the loop breaks there and later lines are not looked at.
            foreach (var merge in merges)
            {
                var receiptdetaillotmodel = receiptdetailrep.GetByID(ids, Convert.ToDecimal(merge.RECEIPT_LINE_ID));
                var skumodel = CommonMethod.GetSku(UnityContainer,receiptdetaillotmodel.SKU_OWNER_ID, receiptdetaillotmodel.SKU_ID);
                var skuruleModel = CacheMethod.GetSkuRule(receiptdetaillotmodel.SKU_OWNER_ID, receiptdetaillotmodel.SKU_ID,UnityContainer);
                if (skuruleModel != null)
                {
                    if (!string.IsNullOrEmpty(skuruleModel.PALLETIZED_RULE_ID))
                    {
                        palletrulemodel = palletrulerep.GetByID(skuruleModel.PALLETIZED_RULE_ID);
                        if (palletrulemodel != null)
                        {
                            break;
                        }
                    }
                }
            }
            // With no usable SKU rule, the receipt owner's palletized rule is used if the owner
            // has one.
            if (palletrulemodel == null)
            {
                var owner = ownerRep.GetByID(receiptmodel.OWNER_ID);
                if (owner != null && !string.IsNullOrEmpty(owner.PALLETIZED_RULE_ID))
                {
                    palletrulemodel = palletrulerep.GetByID(owner.PALLETIZED_RULE_ID);
                }
            }

            // One id serves every row in this call, so all merged lines share a pallet or case.
            // For example, if PALLETIZED_FIELD_SC is "LPN_ID", each row gets that id as LPN_ID and
            // an empty CASE_ID. A rule of "N/A", or no rule at all, leaves both ids empty.
            var palletizedId = palletrulemodel != null && !palletrulemodel.PALLETIZED_FIELD_SC.Equals("N/A") ? _nextNumberGenService.GenNextNumStr(palletrulemodel.PALLETIZED_FIELD_SC) : "";
            List<receipt_detail_lpn> receiptDetailLpnModels = new List<receipt_detail_lpn>(merges.Count);
            foreach (var merge in merges)
            {
                var receiptdetailmodel = new receipt_detail();
                receiptdetailmodel = receiptdetailrep.GetByID(ids, Convert.ToDecimal(merge.RECEIPT_LINE_ID));
                // The SKU enable check runs per line while rows are being built, before anything
                // is inserted.
                functionService.CheckSkuEnableStatu(new List<string>() {receiptdetailmodel.SKU_ID }, receiptdetailmodel.OWNER_ID,wh);
                var receiptdetaillotmodel = receiptdetaillotrep.GetByID(receiptdetailmodel.RECEIPT_ID, receiptdetailmodel.LINE_ID);
                var packmodel = packDetailRep.GetByID(receiptdetailmodel.PACK_ID, "1");

                // PALLETIZED_QTY is the merged pack count times the line's PACK_QTY, for example 3
                // × 12 = 36; a null PACK_QTY gives a null quantity. LINE_ID comes from its own
                // number sequence.
                var detaillpnmodel = new receipt_detail_lpn()
                {
                    WH_ID = receiptmodel.WH_ID,
                    RECEIPT_ID = receiptdetailmodel.RECEIPT_ID,
                    LINE_ID = _nextNumberGenService.GenNextNumStr("RECEIPT_DETAIL_LPN"),
                    RECEIPT_LINE_ID = receiptdetailmodel.LINE_ID,
                    SKU_OWNER_ID = receiptdetailmodel.SKU_OWNER_ID,
                    OWNER_ID = receiptdetailmodel.OWNER_ID,
                    SKU_ID = receiptdetailmodel.SKU_ID,
                    SKU_NAME = receiptdetailmodel.SKU_NAME,
                    PALLETIZED_QTY = Convert.ToDecimal(merge.Merge_QTY) * (receiptdetailmodel.PACK_QTY == null ? default(decimal?) : receiptdetailmodel.PACK_QTY),

                    PACK_ID = receiptdetailmodel.PACK_ID,
                    UOM_ID = receiptdetailmodel.UOM_ID,
                    EA_UOM_ID = receiptdetailmodel.EA_UOM_ID,
                    PACK_QTY = receiptdetailmodel.PACK_QTY,
                    LPN_ID = palletrulemodel != null && palletrulemodel.PALLETIZED_FIELD_SC.Equals("LPN_ID") ? palletizedId : "",
                    CASE_ID = palletrulemodel != null && palletrulemodel.PALLETIZED_FIELD_SC.Equals("CASE_ID") ? palletizedId : "",
                    OTHER_ID = "",
                    IS_RECEIVED = "N",
                    LOC = receiptdetailmodel.LOC,
                };
                // When the line has a lot record, its values are copied onto the new row through a
                // temporary object. The temporary object's LINE_ID is reset to the new id first,
                // so the lot's own line id does not overwrite it.
                if (receiptdetaillotmodel != null)
                {
                    var tempDetailLot = CommonMethod.MapData(receiptdetaillotmodel, new receipt_detail_lpn(), null);
                    tempDetailLot.LINE_ID = detaillpnmodel.LINE_ID;
                    detaillpnmodel = CommonMethod.MapData(tempDetailLot, detaillpnmodel, null);
                }
                AutoFillModelData(detaillpnmodel, null);
                receiptDetailLpnModels.Add(detaillpnmodel);
            }
            // The mutex check sees the complete list before the batch insert, so a rejection there
            // leaves no rows inserted.
            CheckPalletizedSkuMutex(UnityContainer, receiptDetailLpnModels);
            receiptdetaillpnrep.BatchInsert(receiptDetailLpnModels.ToArray());
            foreach(var newDetailLpnModel in receiptDetailLpnModels)
            {
                var receiptdetailmodel = receiptdetailrep.GetByID(ids, newDetailLpnModel.RECEIPT_LINE_ID);
                // GetDecPlus adds this row's quantity onto the line's running palletized total.
                receiptdetailmodel.PALLETIZED_QTY = CommonMethod.GetDecPlus(receiptdetailmodel.PALLETIZED_QTY, newDetailLpnModel.PALLETIZED_QTY);
                var expectedQty = Convert.ToDecimal(receiptdetailmodel.EXPECTED_QTY);
                // The line's status follows from the new total, with a null total counting as 0.
                // For example, with 100 expected and 36 palletized the line is PartPalletized;
                // once the total reaches 100 or more it becomes Palletized.
                if (expectedQty > (receiptdetailmodel.PALLETIZED_QTY ?? 0))
                    receiptdetailmodel.RECEIPT_STATUS_SC = DTO.Enum.ReceiptStatus.PartPalletized;
                else
                    receiptdetailmodel.RECEIPT_STATUS_SC = DTO.Enum.ReceiptStatus.Palletized;
                // Only rows that carry an LPN id get an LPN master record. When none exists, a new
                // one is created active with zero inventory.
                if (!string.IsNullOrEmpty(newDetailLpnModel.LPN_ID))
                {
                    var lpnModel = lpnRep.GetByID(newDetailLpnModel.LPN_ID);
                    if (lpnModel == null)
                    {
                        lpnModel = new lpn();
                        lpnModel.LPN_ID = newDetailLpnModel.LPN_ID;
                        lpnModel.INV_QTY = 0;
                        lpnModel.STATUS = "OK";
                        lpnModel.IS_ACTIVE = "Y";
                        AutoFillModelData(lpnModel, null);
                        lpnRep.Insert(lpnModel);
                    }
                }
            }
            // The operation log is written through the same unit of work, so it is committed
            // together with the inserts and updates.
            commonmethod.ReceiptOperationNew(receiptmodel.RECEIPT_ID, string.Empty, "InboundInfoService_000155", "{1}", "InboundInfoService_000169", UnityContainer, uow);
            uow.Commit();
            // The receipt-level status update runs after the commit. msg is empty at this point,
            // so the result is whatever text that update returns.
            msg += commonmethod.UpdateReceiptStatusAsync(ids, DTO.Enum.ReceiptStep.Palletized,wh, false);
            return msg;
        }
        /// <summary>
        /// 打板明细
        /// </summary>
        public List<receipt_detail> ReceiptDetails { get; private set; }


        /// <summary>
        /// 设置接收库位
        /// </summary>
        public void SetRecevingLoc(string recevingLoc)
        {
            // The value is kept in a field that other members of this partial class read.
            _recevingLoc = recevingLoc;
        }
    }
}
