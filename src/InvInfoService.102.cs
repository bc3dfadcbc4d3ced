/*
 * Queries inventory for outbound transfers and manual allocation, returning mapped DTOs. Every
 * method resolves its repositories from a fresh work context, adds filter conditions to the
 * caller's SearchParameters or to a raw SQL fragment, runs the query, and maps the entity rows to
 * DTOs. The caller's SearchParameters is changed in place: conditions are added, and paging is
 * temporarily overridden in the single-detail allocation query. Transfer-detail values are escaped
 * with EscapeOtransferSqlValue before they are spliced into quoted SQL literals.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Quantum.Framework;
using Quantum.Framework.QClient;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.RoleManage;
using SCM.WMS7.DTO.BasicData;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.OutBound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.IO;
using SCM.WMS7.Service.Common.Processor.Inv;
using SCM.WMS7.Service.Inv;
using Dapper;
using System.Data;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
                    #region 发货操作
                    #endregion

        /// <summary>
        /// Escapes a value for use inside a double-quoted SQL literal. A null input returns null.
        /// </summary>
        private static string EscapeOtransferSqlValue(string value)
        {
            // Backslashes are doubled first so that the backslashes added before quotes are not
            // doubled again; a"b becomes a\"b.
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Returns a page of inventory that excludes every row exactly matching a detail line of
        /// the given transfer.
        /// </summary>
        public List<InvOtransferDataQueryDTO> GetInvOtransferQuery(SearchParameters serachpara, string otransferid)
        {
            IWmsWorkContext workContext = UnityTool.GetUnityContainer();
            CrudRepository<vinventory> domainrep = workContext.Resolve<CrudRepository<vinventory>>();
            var list = workContext.Resolve<CrudRepository<inv_otransfer_detail>>().GetByQuery(n => n.OTRANSFER_ID == otransferid);
            StringBuilder strbuilder = new StringBuilder();
            if (list != null)
            {
                foreach (var item in list)
                {
                    // Each detail line yields a clause that is false only when SKU, lot, key lot
                    // and available quantity all equal that line. This drops inventory the
                    // transfer already covers in full, while the same stock with a different
                    // quantity still appears.
                    strbuilder.AppendFormat(" (SKU_ID != \"{0}\" OR LOT != \"{1}\" OR KEY_LOT != \"{2}\" OR AVAILABLE_QTY != {3}) AND", EscapeOtransferSqlValue(item.SKU_ID), EscapeOtransferSqlValue(item.LOT), EscapeOtransferSqlValue(item.KEY_LOT), item.OTRANSFER_QTY);
                }
                // Removes the trailing AND, so two lines give "(...) AND (...)". With no detail
                // lines the builder stays empty and no extra filter is passed.
                if (strbuilder.ToString().Length > 3)
                    strbuilder.Remove(strbuilder.ToString().LastIndexOf("AND"), 3);
            }

            var inventorylist = domainrep.GetByPage(serachpara, strbuilder.ToString()).ToList();
            return WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvOtransferDataQueryDTO>>(inventorylist);

        }

        /// <summary>
        /// Returns available inventory for one transfer detail after stock-up quantities are
        /// subtracted, paged in memory.
        /// </summary>
        public List<InvOtransferDataQueryDTO> GetInvOtransferAllocateQuery(SearchParameters serachpara, InvOtransferDataQueryDTO invtransferDetail)
        {
            IWmsWorkContext workContext = UnityTool.GetUnityContainer();
            CrudRepository<vinventory> domainrep = workContext.Resolve<CrudRepository<vinventory>>();
            if (invtransferDetail != null)
            {

                // Adds the detail's non-empty fields as conditions on serachpara itself.
                CommonMethod.GetSqlWhereByModel<InvOtransferDataQueryDTO, vinventory>(serachpara, invtransferDetail, string.Empty, true);
            }
            // Saves the caller's paging and fetches everything as page 1 of 9999. The stock-up
            // subtraction and the positive-quantity filter must see all rows before a page is cut.
            int currPage = serachpara.PageInfo.CurrentPage;
            var pagesize = serachpara.PageInfo.PageSize;
            serachpara.PageInfo.CurrentPage = 1;
            serachpara.PageInfo.PageSize = 9999;
            var outvlist = domainrep.GetByPage(serachpara).ToList();
            // The owner and SKU are read back from the query conditions and scope the stock-up
            // subtraction.
            var owner = serachpara.QueryModel.Items.FirstOrDefault(i => i.Field == "OWNER_ID").Value.ToString();
            var skuid = serachpara.QueryModel.Items.FirstOrDefault(i => i.Field == "SKU_ID").Value.ToString();
            workContext.Resolve<InvFunction>().ProcessStockupVinventory(outvlist, owner, ProcessStockupFunctionEnum.SubtractStockupQty.ToString(), workContext, "AVAILABLE_QTY", skuid);
            // Paging is restored before the Skip and Take below, which read these values.
            serachpara.PageInfo.CurrentPage = currPage;
            serachpara.PageInfo.PageSize = pagesize;
            // Rows whose available quantity fell to zero or below after the subtraction are
            // dropped, and TotalCount reflects only the remaining rows.
            var availableList = outvlist.Where(n => n.AVAILABLE_QTY > 0).ToList();
            serachpara.PageInfo.TotalCount = availableList.Count;
            // With page 3 and size 20, this skips 40 rows and takes 20.
            outvlist = availableList.Skip((serachpara.PageInfo.CurrentPage - 1) * serachpara.PageInfo.PageSize).Take(serachpara.PageInfo.PageSize).ToList();
            return WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvOtransferDataQueryDTO>>(outvlist);
        }

        /// <summary>
        /// Groups allocatable inventory by location and SKU, plus any lot attributes configured for
        /// the owner, and numbers the groups.
        /// </summary>
        public List<ManualAllocateQueryDTO> GetManualAllocateGroupData(string shippingorderid, string lined, string ownerid, string skuid, InvOtransferDataQueryDTO OtransferDataDTO, SearchParameters seachParameters)
        {
            IWmsWorkContext workContext = UnityTool.GetUnityContainer();
            CrudRepository<manual_allocate> domainrep = workContext.Resolve<CrudRepository<manual_allocate>>();
            OutboundCommonMethod method = workContext.Resolve<OutboundCommonMethod>();
            OutboundFunction outfunc = workContext.Resolve<OutboundFunction>();
            UnitOfWork<scmwmsContext> _uow = workContext.Resolve<UnitOfWork<scmwmsContext>>();

            string grpseachsql = string.Empty;
            if (OtransferDataDTO != null)
            {
                // Converts the DTO's filled fields into MySQL conditions on the LOT_ATTRIBUTE and
                // INV_LOT_LOC_LPN_CASE tables, concatenated into one fragment.
                grpseachsql += Common.CommonMethod.GetDtoToSearchSqlWhere<InvOtransferDataQueryDTO, LotAttributeDTO>(OtransferDataDTO, "LOT_ATTRIBUTE", true, "MYSQL");
                grpseachsql += Common.CommonMethod.GetDtoToSearchSqlWhere<InvOtransferDataQueryDTO, inv_lot_loc_lpn_case>(OtransferDataDTO, "INV_LOT_LOC_LPN_CASE", false, "MYSQL");
            }
            if (seachParameters != null)
            {
                // LOC conditions are copied into a separate SearchParameters with the field
                // qualified as INV_LOT_LOC_LPN_CASE.LOC. The table prefix keeps the column
                // reference unambiguous in the grouping SQL.
                if (seachParameters.QueryModel.Items.Any(a => a.Field == "LOC" && !string.IsNullOrWhiteSpace(a.Value.ToString())))
                {
                    SearchParameters tempSearch = new SearchParameters();
                    seachParameters.QueryModel.Items.Where(a => a.Field == "LOC" && !string.IsNullOrWhiteSpace(a.Value.ToString())).ToList().ForEach(f =>
                    {
                        tempSearch.QueryModel.Items.Add(new ConditionItem()
                        {
                            Field = "INV_LOT_LOC_LPN_CASE.LOC",
                            Method = f.Method,
                            Value = f.Value
                        });
                    });
                    grpseachsql += $" AND {tempSearch.GetSqlWhere()}";
                }
            }

            // The owner's SYS-10025 setting lists lot attribute columns to add to the grouping.
            var skilist = CacheMethod.GetSetting("SYS-10025", ownerid, workContext);
            string grpFieldSql = string.Empty;
            if (skilist != null && !string.IsNullOrWhiteSpace(skilist.VALUE))
            {
                List<string> settingGrp = skilist.VALUE.Split(new[] { ',' },
                                    StringSplitOptions.RemoveEmptyEntries).ToList();
                List<string> tempGrpFieldList = new List<string>();
                if (settingGrp.Count > 0)
                {
                    settingGrp.ForEach(f =>
                    {
                        tempGrpFieldList.Add($"LOT_ATTRIBUTE.{f}");
                    });
                }
                // A setting of "A,B" yields ",LOT_ATTRIBUTE.A,LOT_ATTRIBUTE.B", which is ready to
                // append after the fixed group columns. A missing or blank setting leaves the
                // fragment empty.
                grpFieldSql = string.Concat(",", string.Join(",", tempGrpFieldList.ToArray()));
            }

            string sortField = seachParameters?.PageInfo?.SortField;
            // The database-specific template takes the group fields as {0} and the filter as {1}.
            // The sort field is appended only when it contains nothing but word characters, dots,
            // commas and whitespace; otherwise no ORDER BY is added.
            var outvlist = domainrep.SqlQuery(string.Format(DBSql.GetSqlByDB(_uow.DataContext, "GrpByLocSkuOrLotAttr"), grpFieldSql, grpseachsql) + (string.IsNullOrEmpty(sortField) || !Regex.IsMatch(sortField, @"^[\w.,\s]+$") ? "" : $" ORDER BY {sortField}")).ToList();
            int idx = 1;
            // SEQ_NO numbers the groups 1, 2, 3 and so on, in result order.
            outvlist.ForEach(f =>
            {
                f.SEQ_NO = idx++.ToString();
            });
            return WmsAutoMapper.Mapper.Map<List<manual_allocate>, List<ManualAllocateQueryDTO>>(outvlist);
        }

        /// <summary>
        /// Returns inventory rows belonging to the manual-allocation groups the caller selected.
        /// </summary>
        public List<InvOtransferDataQueryDTO> GetInvOtransferAllocateQuery(SearchParameters serachpara, List<ManualAllocateQueryDTO> invqueryserachlsit, InvOtransferDataQueryDTO OtransferDataDTO)
        {
            IWmsWorkContext workContext = UnityTool.GetUnityContainer();
            CrudRepository<vinventory> domainrep = workContext.Resolve<CrudRepository<vinventory>>();
            // With no selected groups, neither the DTO conditions nor any group conditions are
            // added, and the query runs with serachpara as passed.
            if (invqueryserachlsit != null && invqueryserachlsit.Count > 0)
            {
                if (OtransferDataDTO != null)
                {
                    CommonMethod.GetSqlWhereByModel<InvOtransferDataQueryDTO, vinventory>(serachpara, OtransferDataDTO, string.Empty, true);
                }
                int idx = 1;
                foreach (var item in invqueryserachlsit)
                {
                    // Each group's fields become a condition set tagged INV_OR with its 1-based
                    // index, giving every group its own numbered condition group.
                    CommonMethod.GetSqlWhereByModel<ManualAllocateQueryDTO, vinventory>(serachpara, item, $"{nameof(SqlGroup.INV_OR)},{idx.ToString()}");
                    idx++;
                }
            }
            // Paging and total count are left to the repository, unlike the single-detail query.
            var outvlist = domainrep.GetByPage(serachpara).ToList();
            return WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvOtransferDataQueryDTO>>(outvlist);
        }
    }
}
