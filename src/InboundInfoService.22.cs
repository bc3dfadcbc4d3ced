/*
 * Sends a received receipt's difference lines to the OMS as a receipt difference order, then marks
 * the receipt so it cannot be sent twice. SubmitDiffSave first checks the receipt's state. It then
 * collects the receipt's DIFF history rows, divides their quantities by pack size and groups them
 * per line, lot and SKU. Next it fills in submitter phone numbers and looks up the inbound and
 * outbound factory warehouses. Only after the OMS call returns does it set R_UDF9 to Y and commit
 * through the unit of work resolved from the same context as the repository.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.AutomapperEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DAL;
using Quantum.FrameWorkCore.DAL.EFCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Lock;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.MultiTenant;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.Util.JSON;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO;
using SCM.Configration.DTO.Query;
using SCM.WMS7.DAL;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Customization.Solnoren;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WebMemberRelationInfo;
using SCM.WMS7.Model.MultiTenant;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Proxy.WebAPIProxy;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IInboundInfoService
    {
        #region IService 成员
        #endregion

        /// <summary>
        /// 差异提交
        /// </summary>
        public void SubmitDiffSave(IWmsWorkContext unity, List<SubmitDiffQueryDTO> param, string receiptId)
        {
            // Fallback divisor for rows whose PACK_QTY is zero or negative, so their received
            // quantity passes through unchanged.
            int dx_multiple = 1;
            // Both the unit of work and the repository are resolved from the passed context; the
            // repository reads and updates rows, and work.Commit at the end is the step that
            // finishes the receipt change.
            var work = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>((Quantum.Framework.IWorkContext)unity);
            var res = Quantum.Framework.WorkContextCoreResloveExtensions.Resolve<CrudRepository>((Quantum.Framework.IWorkContext)unity);
            var user = UserContext.GetLoginUser();

            // The checks below run in order and stop at the first failure: missing receipt, status
            // other than Received, type other than TI01 or TI02, then R_UDF9 already Y.
            receipt receipt = res.Get<receipt>(a => a.RECEIPT_ID == receiptId, false);

            //不存在报错
            if (receipt == null)
            {
                throw new BusinessException(C.R("RECEIPT_NOT_EXIST"));
            }
            else if (receipt.RECEIPT_STATUS_SC != ReceiptStatus.Received)
            {
                throw new BusinessException(C.R("InboundInfoService_Check1"));
            }
            //二次开发3.X 入库，二次开发3X出库
            else if (receipt.RECEIPT_TYPE_SC != "TI01" && receipt.RECEIPT_TYPE_SC != "TI02")
            {
                throw new BusinessException(C.R("InboundInfoService_Check2"));
            }
            else if (receipt.receipt_udf.R_UDF9 == "Y")
            {
                // R_UDF9 is set to Y only after a successful OMS call further down, so this check
                // rejects a second submission of the same receipt.
                throw new BusinessException(C.R("InboundInfoService_Check3"));
            }
            List<receipt_detail_history> ldetail = new List<receipt_detail_history>();
            if (!string.IsNullOrEmpty(receiptId))
            {
                // Only history rows marked DIFF count as differences. Each RECEIVED_QTY is divided
                // by its PACK_QTY: for example, 24 received with PACK_QTY 12 becomes 2, while
                // PACK_QTY 0 leaves 24 as it is.
                ldetail = res.GetQueryableByQuery<receipt_detail_history>(x => x.RECEIPT_ID == receiptId && x.SKU_PROPERTY == "DIFF").ToList();
                foreach (var item in ldetail)
                {
                    item.RECEIVED_QTY = item.RECEIVED_QTY / (item.PACK_QTY <= 0 ? dx_multiple : item.PACK_QTY);
                }
            }
            // With no DIFF rows there is nothing to send, so the OMS is never called.
            if (ldetail.Count == 0)
            {
                throw new BusinessException(C.R("InboundInfoService_Check4"));
            }

            var element_receipt_udf = res.GetQueryableByQuery<receipt_detail_udf>(a => a.RECEIPT_ID == receipt.RECEIPT_ID).ToList();

            // Builds one DTO per distinct owner, line, lot, SKU, expected quantity and EA unit.
            // DifferenceNum adds the divided quantities of the group, so two rows of 2 and 3 on
            // the same line and lot give 5. The remark comes from the first param entry with the
            // same line id, or stays null.
            var lineDetail = ldetail.GroupBy(a => new { a.OWNER_ID, a.RECEIPT_ID, a.RECEIPT_LINE_ID, a.LOT, a.SKU_ID ,a.SKU_NAME, a.receipt_detail.EXPECTED_QTY, a.receipt_detail.EA_UOM_ID })
                .Select(x =>
            {
                SaveReceiptDifferenceOrderDetailDTO data = new SaveReceiptDifferenceOrderDetailDTO()
                {
                    //客商编号
                    OwnerId = x.Key.OWNER_ID,
                    SkuId = x.Key.SKU_ID,
                    SkuName = x.Key.SKU_NAME,
                    ShipmentNum = x.Key.EXPECTED_QTY.GetValueOrDefault(),
                    DifferenceNum = x.Sum(a => a.RECEIVED_QTY.GetValueOrDefault()),
                    UomId = x.Key.EA_UOM_ID,
                    Lot = x.Key.LOT,
                    LineId = x.Key.RECEIPT_LINE_ID,
                    //WMS单身备注
                    WmsDetailRemark = param.FirstOrDefault(p => p.RECEIPT_LINE_ID == x.Key.RECEIPT_LINE_ID)?.REMARK
                };
                // The most recently updated row of each group decides who submitted the line and
                // which receiving date is sent.
                receipt_detail_history model = x.OrderByDescending(k => k.UPDATED_DATE).FirstOrDefault();
                data.SubmitBy = model.UPDATED_BY;
                data.ReceivingDate = model.UPDATED_DATE.GetValueOrDefault();
                return data;
            }).ToList();


            // When every submitter is the logged-in user, that user's own mobile is used without a
            // remote call. Otherwise all submitter ids are looked up in role management in one
            // query, and lines whose user is not returned get a null phone. If the lookup itself
            // returns null, no phone is set at all.
            var userIds = lineDetail.Select(x => x.SubmitBy).Distinct().ToArray();
            if (!userIds.Any(x => x != user.UserID))
            {
                foreach (var item in lineDetail)
                {
                    item.SubmitTel = user.Mobile;
                }
            }
            else
            {
                SearchParameters sp = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
                sp.QueryModel.Items.Add(new ConditionItem("UserID", QueryMethod.In, userIds));
                var users = SCMRoleManageClinet.GetInstance().GetUsers(sp);
                if (users != null)
                {
                    foreach (var item in lineDetail)
                    {
                        item.SubmitTel = users.FirstOrDefault(x => x.UserID == item.SubmitBy)?.Mobile;
                    }
                }
            }

            //创建OMS接口参数
            wh_config wh = res.GetQueryableByQuery<wh_config>(a => a.WH_GID == receipt.WH_ID).FirstOrDefault();
            // The receipt's own warehouse config supplies the inbound warehouse id and name sent
            // to the OMS.
            if (wh == null)
            {
                throw new BusinessException(string.Format(C.R("InboundInfoService_Check5"), receipt.WH_ID));
            }
            // Lot attributes 01 and 02 of the first lot row give the inbound factory and warehouse
            // codes; with no lot row, both are null.
            receipt_detail_lot icd = res.GetQueryableByQuery<receipt_detail_lot>(a => a.RECEIPT_ID == receipt.RECEIPT_ID).FirstOrDefault();
            string inFactoryId = icd?.LOT_ATTR01;
            string inWarehouseId = icd?.LOT_ATTR02;
            // Conditions are tagged inParam for the inbound pair and outParam for the outbound
            // pair taken from R_UDF6 and R_UDF7. A page of two leaves room for one match of each,
            // and each match is picked out of the result by its own codes below.
            var SearchParameters = new SearchParameters();
            SearchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "FACTORY_ID", Method = QueryMethod.Equal, Value = icd?.LOT_ATTR01, OrGroup = "inParam" });
            SearchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "WAREHOUSE_ID", Method = QueryMethod.Equal, Value = icd?.LOT_ATTR02, OrGroup = "inParam" });
            SearchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "FACTORY_ID", Method = QueryMethod.Equal, Value = receipt.receipt_udf.R_UDF6, OrGroup = "outParam" });
            SearchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "WAREHOUSE_ID", Method = QueryMethod.Equal, Value = receipt.receipt_udf.R_UDF7, OrGroup = "outParam" });
            SearchParameters.PageInfo.PageSize = 2;
            var WareHouseQueryDTOs = SCMConfigrationClinet.GetInstance().SearchWareHouseByPage(SearchParameters);

            WareHouseQueryDTO Warehouse = WareHouseQueryDTOs.FirstOrDefault(x => x.FACTORY_ID == inFactoryId && x.WAREHOUSE_ID == inWarehouseId);
            if (Warehouse == null)
            {
                throw new BusinessException(string.Format(C.R("InboundInfoService_Check6"), inFactoryId, inWarehouseId));
            }

            var OutWarehouse = WareHouseQueryDTOs.FirstOrDefault(a => a.FACTORY_ID == receipt.receipt_udf.R_UDF6 && a.WAREHOUSE_ID == receipt.receipt_udf.R_UDF7);
            if (OutWarehouse == null) {

                throw new BusinessException(string.Format(C.R("InboundInfoService_Check7"), receipt.receipt_udf.R_UDF6, receipt.receipt_udf.R_UDF7));
            }

            // The outbound warehouse name comes from the local wh_config whose WH_GID matches the
            // remote outbound record.
            var outWhConfig = res.GetQueryableByQuery<wh_config>(a => a.WH_GID == OutWarehouse.WH_GID).FirstOrDefault();

            if (outWhConfig == null) {

                throw new BusinessException(string.Format(C.R("InboundInfoService_Check8"),OutWarehouse.WH_ID));
            }

            //ReceiptUdf20 客户退件编码
            // ReceiptUdf11 异常备注
            //ReceiptUdf19 OMS创建普通收货生成ASN类型编号        
            //ReceiptUdf17 项目成本boq
            var param1 = new
            {
                InWarehouseID = wh.WH_ID,
                InWarehouseName = wh.WH_NAME,
                InFactoryID = Warehouse.FACTORY_ID,
                InFactoryGID = Warehouse.FACTORY_GID,
                InFactoryGroupCode = Warehouse.WAREHOUSE_ID,
                InFactoryGroupGID = Warehouse.WAREHOUSE_GID,
                InFactoryGroupName = Warehouse.WAREHOUSE_NAME,
                OutWarehouseID = OutWarehouse.WH_ID,
                OutWarehouseName = outWhConfig.WH_NAME,
                OutFactoryID = OutWarehouse.FACTORY_ID,
                OutFactoryGID = OutWarehouse.FACTORY_GID,
                OutFactoryGroupCode = OutWarehouse.WAREHOUSE_ID,
                OutFactoryGroupGID = OutWarehouse.WAREHOUSE_GID,
                OutFactoryGroupName = OutWarehouse.WAREHOUSE_NAME,
                OwnerID = receipt.OWNER_ID,
                OwnerName = receipt.owner.OWNER_NAME,
                ReceiptId = receipt.RECEIPT_ID,
                ExternalReceiptID = receipt.EXTERNAL_RECEIPT_ID,
                ReceiptTypeSC = receipt.RECEIPT_TYPE_SC,
                ReceiptUdf20 = receipt.receipt_udf.R_UDF20,
                ReceiptType = receipt.RECEIPT_TYPE_SC,
                ReceiptUdf11 = receipt.receipt_udf.R_UDF11,
                ReceiptUdf19 = receipt.receipt_udf.R_UDF19,
                ReceiptUdf17 = receipt.receipt_udf.R_UDF17,
                LineDetail = lineDetail
            };
            // The receipt is flagged and committed only after the OMS call returns, so a failing
            // call leaves R_UDF9 unset and the receipt can be submitted again. Any exception in
            // this block, including one from the commit, is rethrown as a BusinessException
            // carrying its message.
            try
            {
                OMSAPIServiceProxy oMSAPIServiceProxy = new OMSAPIServiceProxy(user.TTID);
                oMSAPIServiceProxy.Call<object, object>("SCMOMSService/SaveReceiptDifferenceOrder", param1);

                receipt.receipt_udf.R_UDF9 = "Y";
                res.Update(receipt);

                work.Commit(true);
            }
            catch (Exception e)
            {
                throw new BusinessException(String.Format(C.R("调用OMS/SaveReceiptDifferenceOrder接口出错:{0}"), e.Message));
            }
        }


        /// <summary>
        /// Sets ArrivalQty to the given value without any check on its range.
        /// </summary>
        public void SetArrivalQty(decimal arrivalQty)
        {
            this.ArrivalQty = arrivalQty;
        }
    }
}
