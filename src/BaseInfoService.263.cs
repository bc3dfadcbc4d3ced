/*
 * Serves the receipt, receipt detail, receipt process, appointment detail and QC list queries of a
 * warehouse system, each built from a caller's SearchParameters and a warehouse config. Every
 * method resolves its repositories from the container that UnityTool.GetUnityContainer returns for
 * the given warehouse. Most methods rewrite the condition list in queryparameters before a single
 * paged query: they swap barcode, case or pallet filters for id-set conditions, or add
 * owner-authority conditions. Those edits change the caller's object, so the caller sees them
 * after the call. The paged rows are mapped to DTOs with WmsAutoMapper, and some are then passed
 * through ToConvertValue.
 */
using Microsoft.Extensions.Configuration;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.UserSession;
using SCM.Configration.Common;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Proxy.ThirdParty;
using SCM.TMS7.Proxy.ThirdParty;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Utility;
using Quantum.Applications;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.Service.IService;
using System.Data.Common;

using SCM.WMS7.Proxy;
using SCM.WMS7.Service.Tools;
using MySqlConnector;
using Quantum.Framework.WebApp.Ext;
using Microsoft.Extensions.Caching.Distributed;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService,
        IBaseInfoService
        ,IInternalBaseInfoService
    {
        /// <summary>
        /// Returns vendor-grouped receipt rows, and lets the SKU_ID condition work as a barcode
        /// filter. The barcode becomes receipt ids: barcode, then sku ids, then receipt_detail
        /// rows, then distinct RECEIPT_IDs.
        /// </summary>
        public List<VReceiptListQueryDTO> GetReceiptListByQueryGrpVendor(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var result = new List<VReceiptListQueryDTO>();

            // wh is passed by ref, so the call may change the caller's warehouse config; the same
            // wh is later given to GetSkuIDBySkuBarcode.
            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            var _v_receipt_list_grp_VendorCrud = unityContainer.Resolve<CrudRepository<Model.Models.v_receipt_list_grp_vendor>>();
            var _receipt_detailCrud = unityContainer.Resolve<CrudRepository<Model.Models.receipt_detail>>();


            var loginuser = UserContext.GetLoginUser();
            SCM.WMS7.Proxy.ThirdParty.SCMRoleManageClinet.GetInstance().GetUserOwnerByUserInfoID(loginuser.UserInfoId.ToString());

            //拼接商品条码
            var skucode = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "SKU_ID");
            // The barcode filter only applies when SKU_ID has a non-empty value; otherwise the
            // condition list goes on to the paged query as it is.
            if (skucode != null && skucode.Value != null && !string.IsNullOrEmpty(skucode.Value.ToString()))
            {
                string ownerid=string.Empty;
                // Only an OWNER_ID condition using Equal narrows the barcode lookup; with any
                // other method, or none, an empty owner id is passed.
                var skuownerid = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "OWNER_ID" && f.Method == QueryMethod.Equal);
                if (skuownerid != null && skuownerid.Value != null)
                {
                    ownerid = skuownerid.Value.ToString();
                }
                var skuids = CommonMethod.GetSkuIDBySkuBarcode(ownerid, skucode.Value.ToString(), wh);
                // SKU_ID is removed here because it is replaced by a RECEIPT_ID set below; it is
                // removed even when the method then returns early.
                queryparameters.QueryModel.Items.Remove(skucode);
                var skulist = _receipt_detailCrud.GetByQuery(q => skuids.Contains(q.SKU_ID), true, false);
                // No receipt_detail row for the resolved sku ids means nothing can match, so an
                // empty list is returned without running the paged query.
                if (skulist.Count > 0)
                {
                    var receiptids = skulist.Select(s => s.RECEIPT_ID).Distinct().ToList();

                    // An existing RECEIPT_ID condition is combined with the barcode result instead
                    // of being overwritten.
                    var qcreceiptid = queryparameters.QueryModel.Items.FirstOrDefault(w => w.Field == "RECEIPT_ID");

                    if (qcreceiptid != null)
                    {
                        var receiptidvalue = qcreceiptid.Value.ToString();
                        // The user's RECEIPT_ID value is matched as a substring. For example,
                        // receipt ids R001, R002 and X9 with value "R00" keep R001 and R002, and
                        // the condition becomes InSelect over them. No match returns an empty
                        // list.
                        var thelpnidtempresult = receiptids.Where(w => w.Contains(receiptidvalue)).ToList();
                        if (thelpnidtempresult.Count > 0)
                        {
                            qcreceiptid.Method = QueryMethod.InSelect;
                            qcreceiptid.Value = thelpnidtempresult.ToArray();
                        }
                        else
                        {
                            return result;
                        }
                    }
                    else
                    {
                        queryparameters.QueryModel.Items.Add(
                    new ConditionItem()
                    {
                        Field = "RECEIPT_ID",
                        Method = QueryMethod.InSelect,
                        Value = receiptids.ToArray()
                    });
                    }
                }
                else
                {
                    return result;
                }
            }

            // Owner-authority conditions are added after the barcode rewrite, so they apply in
            // every branch that reaches the query.
            queryparameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(unityContainer, "OWNER"));


            var list = _v_receipt_list_grp_VendorCrud.GetByPage(queryparameters, where, false).ToList();

            foreach (var model in list)
            {
                var query = new VReceiptListQueryDTO();
                WmsAutoMapper.Mapper.Map(model, query);
                query = query.ToConvertValue<VReceiptListQueryDTO>();

                result.Add(query);
            }

            return result;
        }

        /// <summary>
        /// Returns receipt detail rows, each with its sku and sku_udf attached. For a palletized
        /// receipt, CASE_ID and LPN_ID filters are turned into a set of receipt line ids.
        /// </summary>
        public List<VPalletizedDetailListQueryDTO> GetReceiptDetailListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var result = new List<VPalletizedDetailListQueryDTO>();

            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            var _receiptProcessCrud = unityContainer.Resolve<CrudRepository<Model.Models.receipt_process>>();
            var _receiptDetailLpnCrud = unityContainer.Resolve<CrudRepository<Model.Models.receipt_detail_lpn>>();
            var _v_receipt_detail_listCrud = unityContainer.Resolve<CrudRepository<Model.Models.v_receipt_detail_list>>();

            var qcreceiptid = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "RECEIPT_ID");
            if (qcreceiptid != null)
            {
                var qreceiptid = qcreceiptid.Value.ToString();

                var receipt = _receiptProcessCrud.GetByID(qreceiptid);
                // The case and pallet rewrite only runs when a RECEIPT_ID condition exists and
                // that receipt_process row has IS_RECEIPT_PALLETIZED equal to "Y".
                if (receipt != null && receipt.IS_RECEIPT_PALLETIZED.Equals("Y"))
                {
                    //如果有集装箱条件或者集装箱明细里面没有选择的明细就从集装箱里面取
                    var querycaseitem = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "CASE_ID");
                    if (querycaseitem != null)
                    {
                        var linelist = _receiptDetailLpnCrud.GetByQuery(
                    q => q.RECEIPT_ID == qreceiptid && q.CASE_ID == querycaseitem.Value.ToString()).ToList();


                        var lineids = linelist.Select(s => s.RECEIPT_LINE_ID).Distinct().ToArray();
                        // The CASE_ID condition is only replaced when receipt_detail_lpn has lines
                        // for that receipt and case; otherwise it stays in the list as it is.
                        if (lineids.Length > 0)
                        {
                            queryparameters.QueryModel.Items.Remove(querycaseitem);
                            queryparameters.QueryModel.Items.Add(new ConditionItem()
                            {
                                Field = "LINE_ID",
                                Method = QueryMethod.InSelect,
                                Value = lineids
                            });
                        }
                    }

                    var querylpnitem = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "LPN_ID");
                    if (querylpnitem != null)
                    {
                        var linelist = _receiptDetailLpnCrud.GetByQuery(
                    q => q.RECEIPT_ID == qreceiptid
                    && q.LPN_ID == querylpnitem.Value.ToString()).ToList();


                        var lineids = linelist.Select(s => s.RECEIPT_LINE_ID).Distinct().ToArray();
                        // Same swap for LPN_ID. If both CASE_ID and LPN_ID match lines, two
                        // separate LINE_ID InSelect conditions end up in the list.
                        if (lineids.Length > 0)
                        {
                            queryparameters.QueryModel.Items.Remove(querylpnitem);
                            queryparameters.QueryModel.Items.Add(new ConditionItem()
                            {
                                Field = "LINE_ID",
                                Method = QueryMethod.InSelect,
                                Value = lineids
                            });
                        }
                    }
                }

            }

            // Run on the edited parameters, just before the paged query.
            AddLoggerUserSearchParameter(queryparameters, unityContainer, true);
            var list = _v_receipt_detail_listCrud.GetByPage(queryparameters, "", false).ToList();

            // Skus and sku_udfs are loaded in one query each for all distinct SKU_IDs on the page,
            // not once per row. _skuCrud and _sku_udfCrud are class fields, not resolved from this
            // warehouse container.
            var skuIDs = list.Select(d => d.SKU_ID).Distinct();
            var skus = _skuCrud.GetByQuery(d => skuIDs.Contains(d.SKU_ID));
            var sku_udfs = _sku_udfCrud.GetByQuery(x => skuIDs.Contains( x.SKU_ID),true,false);

            foreach (var model in list)
            {
                var query = new VPalletizedDetailListQueryDTO();
                WmsAutoMapper.Mapper.Map(model, query);
                query = query.ToConvertValue<VPalletizedDetailListQueryDTO>();

                // A sku id can exist under several owners, so the in-memory match uses both SKU_ID
                // and OWNER_ID.
                var sku = skus.FirstOrDefault(d => d.SKU_ID == model.SKU_ID && d.OWNER_ID == model.OWNER_ID);
                var sku_udf = sku_udfs.FirstOrDefault(d => d.SKU_ID == model.SKU_ID && d.OWNER_ID == model.OWNER_ID);
                var skuquery = WmsAutoMapper.Mapper.Map<Model.Models.sku, SkuQueryDTO>(sku);
                query.SKU = skuquery;
                query.SKU_UDF = WmsAutoMapper.Mapper.Map<Model.Models.sku_udf, SkuUdfQueryDTO>(sku_udf);

                result.Add(query);
            }

            return result;
    }

        /// <summary>
        /// Plain paged query over receipt_process. No authority conditions are added and
        /// ToConvertValue is not applied.
        /// </summary>
        public List<ReceiptProcessEditDTO> GetReceiptProcessListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var result = new List<ReceiptProcessEditDTO>();

            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            var _receiptCrud = unityContainer.Resolve<CrudRepository<Model.Models.receipt_process>>();

            var list = _receiptCrud.GetByPage(queryparameters, "", false).ToList();

            foreach (var model in list)
            {
                var query = new ReceiptProcessEditDTO();
                WmsAutoMapper.Mapper.Map(model, query);

                result.Add(query);
            }

            return result;
        }

        /// <summary>
        /// Returns a page of appointment details, each with the vendor of its receipt.
        /// </summary>
        public List<ReceiptAppointmentDetailQueryDTO> GetReceiptAppointmentDetailByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var result = new List<ReceiptAppointmentDetailQueryDTO>();

            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            var _receiptAppointmentDetailCrud = unityContainer.Resolve<CrudRepository<Model.Models.receipt_appointment_detail>>();
            var _receiptTradePartnerCrud = unityContainer.Resolve<CrudRepository<Model.Models.receipt_trade_partner>>();

            var receiptAppointmentDetails = _receiptAppointmentDetailCrud.GetByPage(queryparameters, where, false).ToList();

            if (receiptAppointmentDetails == null) return new List<ReceiptAppointmentDetailQueryDTO>();
            var receiptids = receiptAppointmentDetails.Select(s => s.RECEIPT_ID).Distinct().ToList();
            // Trade partners for every receipt on the page are loaded in one query.
            var receiptTradePartners = _receiptTradePartnerCrud.GetByQuery(q => receiptids.Contains(q.RECEIPT_ID), true, false);

            foreach (var model in receiptAppointmentDetails)
            {
                var query = new ReceiptAppointmentDetailQueryDTO();
                WmsAutoMapper.Mapper.Map(model, query);
                query = query.ToConvertValue<ReceiptAppointmentDetailQueryDTO>();

                // If a receipt has several trade partner rows, the first one found gives VENDOR_ID
                // and VENDOR_NAME. Rows with no partner keep the values that were mapped.
                var receiptTradePartner = receiptTradePartners.FirstOrDefault(f => f.RECEIPT_ID == model.RECEIPT_ID);
                if (receiptTradePartner != null)
                {
                    query.VENDOR_ID = receiptTradePartner.VENDOR_ID;
                    query.VENDOR_NAME = receiptTradePartner.VENDOR_NAME;
                }

                result.Add(query);
            }

            return result;
        }

        /// <summary>
        /// 获取预约商品 --通过预约单
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<ReceiptAppointmentDetailQueryDTO> GetReceiptAppointmentDetailByAppoinment(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {

            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            var _receiptAppointmentDetailCrud = unityContainer.Resolve<CrudRepository<Model.Models.receipt_appointment_detail>>();
            unityContainer.Resolve<CrudRepository<Model.Models.receipt_trade_partner>>();

            var receiptAppointmentDetails = _receiptAppointmentDetailCrud.GetByPage(queryparameters, "", false).ToList();

            if (receiptAppointmentDetails == null) return new List<ReceiptAppointmentDetailQueryDTO>();
            var appointmentidList = receiptAppointmentDetails.Select(s => s.APPOINTMENT_ID).Distinct().ToList();

            // ToList takes a copy before removing items, so the list is not changed while it is
            // being enumerated. Only APPOINTMENT_STATUS survives, so every other filter applies to
            // the first query only.
            queryparameters.QueryModel.Items.Where(w => w.Field != "APPOINTMENT_STATUS").ToList().ForEach(f =>
            {
                queryparameters.QueryModel.Items.Remove(f);
            });
            // Paging settings in queryparameters stay as they were, so the second query pages
            // through the expanded result with the same settings.
            queryparameters.QueryModel.Items.Add(new ConditionItem("APPOINTMENT_ID", QueryMethod.InSelect, appointmentidList.ToArray()));
            return GetReceiptAppointmentDetailByQuery(queryparameters,  wh);
        }

        /// <summary>
        /// Pages QC records, limited by the owner-authority conditions of the current user, and
        /// converts each mapped DTO.
        /// </summary>
        public List<QcQueryDTO> GetQcListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var result = new List<QcQueryDTO>();

            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            var _qcCrud = unityContainer.Resolve<CrudRepository<Model.Models.qc>>();

            var loginuser = UserContext.GetLoginUser();
            SCM.WMS7.Proxy.ThirdParty.SCMRoleManageClinet.GetInstance().GetUserOwnerByUserInfoID(loginuser.UserInfoId.ToString());

            queryparameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(unityContainer, "OWNER"));

            var list = _qcCrud.GetByPage(queryparameters, "", false).ToList();

            foreach (var model in list)
            {
                var query = new QcQueryDTO();
                WmsAutoMapper.Mapper.Map(model, query);
                query = query.ToConvertValue<QcQueryDTO>();

                result.Add(query);
            }

            return result;
        }
    }
}
