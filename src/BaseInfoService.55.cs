/*
 * Reads and saves receipt equipment lines for a warehouse, as part of BaseInfoService. Each method
 * gets its repositories from the container that UnityTool.GetUnityContainer returns for the
 * warehouse config, which is passed by ref. The three query methods add authority conditions to
 * the caller's SearchParameters, load one page of rows, and map each row to a DTO through
 * WmsAutoMapper and ToConvertValue(true). The two view queries also load the page's LPN records in
 * one batch and attach them to each row. SaveReceiptEquipment inserts or updates a single
 * receipt_equipment_detail line inside a unit of work.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO;
using SCM.Configration.DTO.Query;
using SCM.Configration.Model.Models;
using SCM.Configration.Service;
using SCM.Configration.Service.IService;
using SCM.Contract.Common.DTO;
using SCM.Contract.Log.IService;
using SCM.Contract.Message.IService;
using SCM.Contract.Mobile.DTO;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.RoleManage.DTO.Query;
using SCM.Contract.RoleManage.Response.Other;
using SCM.Contract.RoleManage.Service.IService;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service.IService;
using SCM.TMS7.DTO;
using SCM.TMS7.Service.IService;
using SCM.WebWork.Service.Attributes;
using SCM.WebWork.Service.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Print;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns one page of raw receipt_equipment_detail rows. Only the area/location authority
        /// condition is added here, not the owner condition the other two queries use.
        /// </summary>
        public List<ReceiptEquipmentDetailQueryDTO> GetEquipmentDetail(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string actionlog = string.Empty;
            List<ReceiptEquipmentDetailQueryDTO> receiptequipmentdetaildtolist = new List<ReceiptEquipmentDetailQueryDTO>();
            CrudRepository<receipt_equipment_detail> receiptequipmentdetailrepository = UnityTool.GetUnityContainer(ref wh).Resolve<CrudRepository<receipt_equipment_detail>>();
            // SearchAddAuthAreaOrLoc adds conditions to queryparameters in place, so the caller's
            // object still holds them after the call.
            CommonMethod.SearchAddAuthAreaOrLoc<receipt_equipment_detail>(queryparameters, wh);
            var receiptequipmentdetaillist = receiptequipmentdetailrepository.GetByPage(queryparameters).ToList();
            foreach (var receiptequipmentdetail in receiptequipmentdetaillist)
            {
                ReceiptEquipmentDetailQueryDTO receiptequipmentdetaildto = new ReceiptEquipmentDetailQueryDTO();
                WmsAutoMapper.Mapper.Map(receiptequipmentdetail, receiptequipmentdetaildto);
                // ToConvertValue returns the DTO that gets stored, so its result is assigned back
                // rather than thrown away.
                receiptequipmentdetaildto = receiptequipmentdetaildto.ToConvertValue(true);
                receiptequipmentdetaildtolist.Add(receiptequipmentdetaildto);
            }
            return receiptequipmentdetaildtolist;
        }

        public List<VReceiptEquipmentQueryDTO> GetReceiptEquipmentList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string actionlog = string.Empty;
            List<VReceiptEquipmentQueryDTO> receiptequipmentdetaildtolist = new List<VReceiptEquipmentQueryDTO>();

            var container = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<v_receipt_equipment> vreceiptequipmentrepository = container.Resolve<CrudRepository<v_receipt_equipment>>();
            CrudRepository<lpn> lpnrepository = container.Resolve<CrudRepository<lpn>>();

            var userSession = UserContext.GetLoginUser();


            // The owner authority conditions are appended before paging, so the page size and
            // count apply to rows the user is allowed to see.
            queryparameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(container, "OWNER"));
            CommonMethod.SearchAddAuthAreaOrLoc<v_receipt_equipment>(queryparameters, wh);

            var receiptequipmentdetaillist = vreceiptequipmentrepository.GetByPage(queryparameters).ToList();
            var lpnlist = new List<LpnQueryDTO>();
            // LPN ids are taken only from the current page and loaded in one query. For example,
            // 20 rows that share 3 LPNs cause one lookup with 3 ids, not 20 lookups.
            if (receiptequipmentdetaillist.Count > 0)
            {
                var lpnids = receiptequipmentdetaillist.Select(s => s.LPN_ID).Distinct().ToList();
                var lpnts = lpnrepository.GetByQuery(q => lpnids.Contains(q.LPN_ID));
                if (lpnts.Count > 0)
                {
                    // On an empty page or when no LPN matches, lpnlist stays empty and every row
                    // goes through the placeholder branch below.
                    WmsAutoMapper.Mapper.Map(lpnts, lpnlist);
                }
            }
            foreach (var receiptequipmentdetail in receiptequipmentdetaillist)
            {
                VReceiptEquipmentQueryDTO receiptequipmentdetaildto = new VReceiptEquipmentQueryDTO();
                WmsAutoMapper.Mapper.Map(receiptequipmentdetail, receiptequipmentdetaildto);
                receiptequipmentdetaildto = receiptequipmentdetaildto.ToConvertValue(true);
                // Rows with an empty LPN_ID keep LPN_DTO as the mapper left it. Rows whose LPN was
                // not found get a placeholder with an empty LPN_ID, so callers receive an object
                // instead of null.
                if (!string.IsNullOrEmpty(receiptequipmentdetaildto.LPN_ID))
                {
                    var lpnt = lpnlist.FirstOrDefault(f => f.LPN_ID == receiptequipmentdetaildto.LPN_ID);
                    if (lpnt != null)
                    {
                        receiptequipmentdetaildto.LPN_DTO = lpnt;
                    }
                    else
                    {
                        receiptequipmentdetaildto.LPN_DTO = new LpnQueryDTO
                        {
                            LPN_ID = ""
                        };
                    }
                }
                receiptequipmentdetaildtolist.Add(receiptequipmentdetaildto);
            }
            return receiptequipmentdetaildtolist;
        }


        /// <summary>
        /// isdispatch turns off only the area/location restriction, and only when it is exactly
        /// "Y". Null, empty, lowercase "y" or any other value keep the restriction. Owner authority
        /// always applies.
        /// </summary>
        public List<VEquipmentDetailQueryDTO> GetReceiptEquipmentDetail(SearchParameters queryparameters, WHConfigQueryDTO wh, string isdispatch = "N")
        {
            string actionlog = string.Empty;
            List<VEquipmentDetailQueryDTO> receiptequipmentdetaildtolist = new List<VEquipmentDetailQueryDTO>();
            var container = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<v_equipment_detail> vreceiptequipmentrepository = container.Resolve<CrudRepository<v_equipment_detail>>();
            CrudRepository<lpn> lpnrepository = container.Resolve<CrudRepository<lpn>>();
            CrudRepository<receipt_detail_lpn> receiptdetaillpnrepository = container.Resolve<CrudRepository<receipt_detail_lpn>>();

            var userSession = UserContext.GetLoginUser();
            // An LPN_ID search is not sent to the view as it stands. It is turned into receipt and
            // equipment conditions through receipt_detail_lpn.
            ConditionItem lpnSerach = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "LPN_ID");
            List<v_equipment_detail> receiptequipmentdetaillist;
            List<LpnQueryDTO> lpnlist;
            // If no receipt_detail_lpn row has that LPN, the original LPN_ID condition is left in
            // place and goes to the view unchanged.
            if (lpnSerach != null && !string.IsNullOrEmpty(lpnSerach.Value.ToString()))
            {
                var receiptdetaillpnts = receiptdetaillpnrepository.GetByQuery(q => q.LPN_ID == lpnSerach.Value.ToString());
                if (receiptdetaillpnts.Any())
                {
                    var receiptids = receiptdetaillpnts.Select(s => s.RECEIPT_ID).Distinct().ToList();
                    // The equipment number is the text after the last hyphen in RDL_UDF6. For
                    // example, "R100-EQ7" gives "EQ7", and a value without a hyphen is used whole.
                    var equipmentnos = receiptdetaillpnts.Select(s => s.RDL_UDF6.Split('-').LastOrDefault()).Distinct().ToList();
                    // The two INCLUDE lists are independent. A row passes when its receipt id is
                    // in the first list and its equipment number is in the second, even if the two
                    // came from different LPN rows.
                    queryparameters.QueryModel.Items.Remove(lpnSerach);
                    queryparameters.QueryModel.Items.Add(new ConditionItem("RECEIPT_ID", QueryMethod.INCLUDE, receiptids));
                    queryparameters.QueryModel.Items.Add(new ConditionItem("EQUIPMENT_NO", QueryMethod.INCLUDE, equipmentnos));
                }
            }

            queryparameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(container, "OWNER"));
            if (string.IsNullOrEmpty(isdispatch) || isdispatch != "Y")
            {
                CommonMethod.SearchAddAuthAreaOrLoc<v_equipment_detail>(queryparameters, wh);
            }
            // Paging runs after all condition changes above, so the rewritten LPN filter and the
            // authority conditions shape the page.
            receiptequipmentdetaillist = vreceiptequipmentrepository.GetByPage(queryparameters).ToList();
            lpnlist = new List<LpnQueryDTO>();
            if (receiptequipmentdetaillist.Count > 0)
            {
                var lpnids = receiptequipmentdetaillist.Select(s => s.LPN_ID).Distinct().ToList();
                var lpnts = lpnrepository.GetByQuery(q => lpnids.Contains(q.LPN_ID));
                if (lpnts.Count > 0)
                {
                    WmsAutoMapper.Mapper.Map(lpnts, lpnlist);
                }
            }
            foreach (var receiptequipmentdetail in receiptequipmentdetaillist)
            {
                VEquipmentDetailQueryDTO receiptequipmentdetaildto = new VEquipmentDetailQueryDTO();
                WmsAutoMapper.Mapper.Map(receiptequipmentdetail, receiptequipmentdetaildto);
                receiptequipmentdetaildto = receiptequipmentdetaildto.ToConvertValue(true);
                if (!string.IsNullOrEmpty(receiptequipmentdetaildto.LPN_ID))
                {
                    var lpnt = lpnlist.FirstOrDefault(f => f.LPN_ID == receiptequipmentdetaildto.LPN_ID);
                    if (lpnt != null)
                    {
                        receiptequipmentdetaildto.LPN_DTO = lpnt;
                    }
                    else
                    {
                        receiptequipmentdetaildto.LPN_DTO = new LpnQueryDTO
                        {
                            LPN_ID = ""
                        };
                    }
                }
                receiptequipmentdetaildtolist.Add(receiptequipmentdetaildto);
            }
            return receiptequipmentdetaildtolist;
        }

        /// <summary>
        /// Inserts a new equipment line or updates an existing one for a receipt. RECEIPT_ID and
        /// EQUIPMENT_NO must both be present, or the method returns "N" with message 000036. Errors
        /// are reported through EXEC_RESULT and ERROR_MSG rather than thrown.
        /// </summary>
        public WebApiResult SaveReceiptEquipment(ReceiptEquipmentDetailEditDTO receiptEquipmentDto, WHConfigQueryDTO wh)
        {
            var container = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<receipt_equipment_detail> receiptequipmentdetailrepository = container.Resolve<CrudRepository<receipt_equipment_detail>>();
            InboundInfoService inboundInfoService = container.Resolve<InboundInfoService>();
            UnitOfWork<scmwmsContext> _unitOfWork = container.Resolve<UnitOfWork<scmwmsContext>>();
            var userSession = UserContext.GetLoginUser();
            ((DbContext)_unitOfWork.DataContext).ChangeTracker.AutoDetectChangesEnabled = false;
            if (receiptEquipmentDto != null && !string.IsNullOrEmpty(receiptEquipmentDto.RECEIPT_ID) && !string.IsNullOrEmpty(receiptEquipmentDto.EQUIPMENT_NO))
            {
                // All lines of the receipt are loaded. They are used both to find the line being
                // edited and to work out the next line number.
                var oldreceiptequipmentList = receiptequipmentdetailrepository.GetByQuery(q => q.RECEIPT_ID == receiptEquipmentDto.RECEIPT_ID).ToList();
                receipt_equipment_detail receiptequipmentModel = null;
                if (oldreceiptequipmentList.Count > 0)
                {
                    // Only a positive LINE_ID is looked up. Zero, a negative value, or an id not
                    // found on the receipt is treated as a new line.
                    if (CommonMethod.GetDecValue(receiptEquipmentDto.LINE_ID) > 0)
                    {
                        receiptequipmentModel = oldreceiptequipmentList.FirstOrDefault(f => f.LINE_ID == receiptEquipmentDto.LINE_ID);
                    }
                    if (receiptequipmentModel == null)
                    {
                        receiptEquipmentDto.LINE_ID = oldreceiptequipmentList.Max(m => m.LINE_ID) + 1;
                    }
                    else
                    {
                        // An existing line whose status, read as an integer, is 40 or higher
                        // cannot be edited. The error message is formatted with that line's
                        // equipment number.
                        if (Convert.ToInt32(receiptequipmentModel.EQIPMENT_STATUS) >= 40)
                        {
                            return new WebApiResult
                            {
                                EXEC_RESULT = "N",
                                ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000035"), receiptequipmentModel.EQUIPMENT_NO)
                            };
                        }
                    }
                }
                else
                {
                    // The first line of a receipt keeps a positive LINE_ID and otherwise becomes
                    // 1.
                    receiptEquipmentDto.LINE_ID = receiptEquipmentDto.LINE_ID <= 0 ? 1 : receiptEquipmentDto.LINE_ID;
                }

                if (receiptequipmentModel == null)
                {
                    receiptequipmentModel = CommonMethod.MapData(receiptEquipmentDto, new receipt_equipment_detail());
                    // New lines always start at status "10", whatever the DTO holds.
                    receiptequipmentModel.EQIPMENT_STATUS = "10";
                    CommonMethod.ConvertNULL(receiptequipmentModel, true);
                    AutoFillModelData<receipt_equipment_detail>(receiptequipmentModel);
                    receiptequipmentdetailrepository.Insert(receiptequipmentModel);

                    // SaveReceiptEquiomentStatus is called only for inserts. Updates to an
                    // existing line do not call it.
                    inboundInfoService.SaveReceiptEquiomentStatus(receiptEquipmentDto, wh, true);
                }
                else
                {
                    // The update path maps the DTO onto the entity that was already loaded, so no
                    // new instance is created.
                    receiptequipmentModel = CommonMethod.MapData(receiptEquipmentDto, receiptequipmentModel);
                    CommonMethod.ConvertNULL(receiptequipmentModel, true);
                    AutoFillModelData<receipt_equipment_detail>(receiptequipmentModel);
                    receiptequipmentdetailrepository.Update(receiptequipmentModel);
                }
                // The insert or update made through the repository is committed here, before
                // success is returned.
                _unitOfWork.Commit(true);
                return new WebApiResult
                {
                    EXEC_RESULT = "Y",
                };
            }
            return new WebApiResult
            {
                EXEC_RESULT = "N",
                ERROR_MSG = C.R("CustomizationWebApiService_000036"),
            };
        }
    }
}
