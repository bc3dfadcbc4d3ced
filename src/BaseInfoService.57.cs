/*
 * Part of a warehouse base-info service. It sets the destination area on receipt equipment rows,
 * found by LPN and equipment number, and counts today's receipts and equipment dispatch. It saves
 * receipt UDF and receipt-line lot records inside explicit transactions, builds a raw SQL
 * check-receiving query with filters, paging and sort, and returns shipping equipment lists. Each
 * public method except GetCheckReceiving, which is handed a container, resolves one from wh and
 * pulls its repositories and unit of work from it. Failures come back as a WebApiResult with
 * EXEC_RESULT "N". The two save methods also roll back and turn exceptions into such results.
 */
using AutoMapper;
using Dapper;
using Quantum.Framework;
using Quantum.Framework.Utility.AutoMapperEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.LogConfig;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Exceptions;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Validator;
using SCM.WMS7.Service.Validator.Inbound;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using WmsAutoMapper;
using WMS7.Service.Tools;
using System.Data;
using Microsoft.EntityFrameworkCore;
using SCM.Contract.WMS7.DTO;
using SCM.WMS7.Service.Tools.IDGenerator;
using SCM.Contract.TMS7.IService;
using SCM.Contract.TMS7.DTO;
using Quantum.FrameWorkCore.Utility.ResultModel;
using SCM.Contract.Common;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        /// <summary>
        /// Checks and applies the whole list in one pass. The first invalid entry returns "N" at
        /// once, and Commit runs only after every entry has been processed, so an early return
        /// never reaches it.
        /// </summary>
        public WebApiResult UpdateSyncAreaByEquipmentAndLpn(List<UpdateSyncAreaPara> arealist, WHConfigQueryDTO wh)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            var receiptLpnRepository = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
            var receiptEquipmentRepository = unity.Resolve<CrudRepository<receipt_equipment_detail>>();
            var areaRepository = unity.Resolve<CrudRepository<area>>();
            var scmwmsContext = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var loginUser = UserContext.GetLoginUser();

            // Turns off EF Core's automatic change detection for this context, which avoids
            // repeated scans while entities are loaded and edited in the loop.
            scmwmsContext.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            // An empty list is rejected rather than treated as a successful no-op.
            if (arealist.Count == 0)
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000037")) };
            }

            foreach (var areapara in arealist)
            {
                string equipmentno = areapara.equipmentno;
                string areaid = areapara.areaid;
                string lpnid = areapara.lpnid;

                if (string.IsNullOrEmpty(equipmentno))
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000038"), equipmentno) };
                }
                else
                {
                    // The equipment number must have the form "<line id>-<equipment no>". The part
                    // before the first '-' is parsed as the line id further down.
                    if (!equipmentno.Contains("-"))
                    {
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG =string.Format(C.R("CustomizationWebApiService_000039"), equipmentno) };
                    }
                }

                // A missing area id and an id with no matching area row are both rejected, each
                // with its own message.
                if (!string.IsNullOrEmpty(areaid))
                {
                    var areaobj = areaRepository.GetByID(areaid);
                    if (areaobj == null)
                    {
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000040"), areaid) };
                    }
                }
                else
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000041"), areaid) };
                }


                // The LPN row must carry this exact combined equipment number in RDL_UDF6. With no
                // such row the whole call fails at the else branch.
                var receiptLpn = receiptLpnRepository.GetByQuery(q => q.LPN_ID == lpnid && q.RDL_UDF6 == equipmentno).FirstOrDefault();
    if (receiptLpn != null)
                {
                    receipt_equipment_detail ed;
                    // RDL_UDF6 equals equipmentno because of the filter above, so this takes the
                    // text after the first '-'. For "3-EQ001" it yields "EQ001", and for "3-A-B"
                    // it yields "A-B".
                    string nowequipmentno = receiptLpn.RDL_UDF6.Substring(receiptLpn.RDL_UDF6.IndexOf('-') + 1);
                    decimal lineid = 0;
                    decimal.TryParse((equipmentno.Substring(0, equipmentno.IndexOf('-'))),out lineid);
                    ed = receiptEquipmentRepository.GetByQuery(q => q.RECEIPT_ID == receiptLpn.RECEIPT_ID &&
                                                                   q.EQUIPMENT_NO == nowequipmentno &&
                                                                   q.LINE_ID == lineid).FirstOrDefault();
                    // If no equipment row matches the receipt, equipment number and line, the
                    // entry is skipped silently and the loop continues.
                    if (ed != null)
                    {
                        ed.DEST_AREA_ID = areaid;
                        ed.ConvertNULL(true);
                        AutoFillModelData(ed);
                        receiptEquipmentRepository.Update(ed);
                    }
                }
                else
                {
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000042"), lpnid) };
                }

                
            }
            scmwmsContext.Commit(true);
            return new WebApiResult { EXEC_RESULT = "Y" };
        }

        /// <summary>
        /// Builds a dashboard summary whose counts are returned as strings.
        /// </summary>
        public EquipmentSummary GetEquipmentDispatch(WHConfigQueryDTO wh)
        {
            var pallet = string.Empty;
            var unity = UnityTool.GetUnityContainer(ref wh);
            var receipteqRepository = unity.Resolve<CrudRepository<receipt_equipment_detail>>();
            var receiptRepository = unity.Resolve<CrudRepository<receipt>>();
            // Today's bounds are built by formatting the date and parsing it back with
            // Convert.ToDateTime, giving 00:00:00 to 23:59:59 of the current day.
            var beginDate = Convert.ToDateTime(DateTime.Now.ToString("yyyy/MM/dd") + " 00:00:00");
            var endDate = Convert.ToDateTime(DateTime.Now.ToString("yyyy/MM/dd") + " 23:59:59");
            EquipmentSummary info = new EquipmentSummary();

            var allreceiptlist = receiptRepository.GetByQuery(q => q.EXPECTED_ARRIVAL_DATE >= beginDate && q.EXPECTED_ARRIVAL_DATE <= endDate).ToList();
            // ALL_RECEIPT_COUNT is set only when at least one receipt is expected today. Otherwise
            // it keeps the default value of EquipmentSummary.
            if (allreceiptlist != null && allreceiptlist.Count > 0)
            {
                info.ALL_RECEIPT_COUNT = allreceiptlist.Count.ToString();
            }
            var receiptids = allreceiptlist.Select(s => s.RECEIPT_ID).ToList();
            // Counts equipment rows belonging to today's receipts. The rows are loaded with ToList
            // before counting.
            info.NOW_ALL_EQUIPMENT_COUNT =  receipteqRepository.GetByQuery(q => receiptids.Contains(q.RECEIPT_ID)).ToList().Count.ToString();
            // This count is not limited to today. It covers every equipment row with status "10".
            info.NOW_NOT_DISPATCH = receipteqRepository.GetByQuery(q => q.EQIPMENT_STATUS == "10").Count().ToString();
            // Counts equipment rows whose actual arrival falls within today.
            info.NOW_ALREADY_DISPATCH = receipteqRepository.GetByQuery(q => q.ACTUAL_ARRIVAL_DATE >= beginDate && q.ACTUAL_ARRIVAL_DATE <= endDate).Count().ToString();
            return info;
        }


        /// <summary>
        /// Copies the DTO onto an existing receipt_udf row keyed by RECEIPT_ID.
        /// </summary>
        public WebApiResult SaveReceiptUdf(ReceiptUdfEditDTO receiptDto, WHConfigQueryDTO wh)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            if (string.IsNullOrEmpty(receiptDto.RECEIPT_ID))
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("入库单号不能为空") };
            }
            // The explicit transaction wraps the unit-of-work commit. Any exception rolls it back
            // in the catch block, and the finally block always disposes it.
            var transaction = unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                var receiptno = receiptDto.RECEIPT_ID;
                var receipt_udfobj = crudRepository.GetByID<receipt_udf>(receiptno);

                // When no receipt_udf row exists the method still returns "Y". Nothing is written,
                // and the transaction is disposed without a commit.
                if (receipt_udfobj != null)
                {
                    CommonMethod.MapData(receiptDto, receipt_udfobj, null, "", false, false, true);
                    crudRepository.Update(receipt_udfobj);
                    // The unit of work saves first and the transaction commits after it; both must
                    // succeed for the change to persist.
                    unitOfWork.Commit(true);
                    transaction.Commit();
                }
                return new WebApiResult { EXEC_RESULT = "Y" };
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = ex.Message };
            }
            finally
            {
                transaction.Dispose();
            }
        }
        /// <summary>
        /// Same pattern as SaveReceiptUdf, but the receipt_detail_lot row is keyed by receipt id
        /// and numeric line id.
        /// </summary>
        public WebApiResult SaveReceiptDetailLot(ReceiptDetailLotEditDTO lotDto, WHConfigQueryDTO wh)
        {

            var unity = UnityTool.GetUnityContainer(ref wh);           
            var crudRepository = unity.Resolve<CrudRepositoryBase>();          
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Both ids are required before any transaction is opened.
            if (string.IsNullOrEmpty(lotDto.RECEIPT_ID) || (string.IsNullOrEmpty(lotDto.LINE_ID)))
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000043") };
            }
            var transaction = unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
             
                var receiptno = lotDto.RECEIPT_ID;

                decimal lineid = 0;
                // LINE_ID must parse as a decimal greater than zero. Values such as "0", "-1" or
                // "abc" return error 000044 without touching the database.
                if (decimal.TryParse(lotDto.LINE_ID,out lineid) && lineid > 0) {
                    var receipt_detail_lotobj = crudRepository.GetByID<receipt_detail_lot>(receiptno, lineid);

                    // A missing lot row returns "Y" without writing anything, as in
                    // SaveReceiptUdf.
                    if (receipt_detail_lotobj != null)
                    {
                        CommonMethod.MapData(lotDto, receipt_detail_lotobj, null, "", false, false, true);
                        crudRepository.Update(receipt_detail_lotobj);
                        unitOfWork.Commit(true);
                        transaction.Commit();
                    }
                    return new WebApiResult { EXEC_RESULT = "Y" };
                }
               return new WebApiResult { EXEC_RESULT = "N",ERROR_MSG= C.R("CustomizationWebApiService_000044") };

            }
            catch (Exception ex)
            {
                transaction.Rollback();
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = ex.Message };
            }
            finally
            {
                transaction.Dispose();
            }
        }

        /// <summary>
        /// Builds the SQL for the check-receiving query by filling five placeholders of
        /// DBCustomizationSql.RECEIPT_CHECK_RECEIVING. In order, they take the general filter, the
        /// EQUIPMENT_NO filter, the LIMIT clause, the aliased ORDER BY and the raw ORDER BY.
        /// </summary>
        public List<TorbezaCheckReceivingQuery> GetCheckReceiving(IWmsWorkContext unity, SearchParameters queryparameters)
        {
            var conditionstr = string.Empty;
            var eqpconditionstr = string.Empty;
            if (queryparameters.QueryModel.Items.Any())
            {

                // Rewrites the Field of every non-EQUIPMENT_NO item in place, through GetDbField
                // with the table alias map. This changes the caller's queryparameters items as
                // well.
                queryparameters.QueryModel.Items.Where(w => w.Field != "EQUIPMENT_NO").ToList().ForEach(f =>
                {
                    f.Field = GetDbField(f.Field, new Dictionary<Type, string>
                    {
                        { typeof(receipt), "R" },
                        { typeof(receipt_equipment_detail), "RED" },
                        { typeof(receipt_detail_lpn), "RDL" },
                        { typeof(receipt_udf), "RU" },
                        { typeof(receipt_detail), "RD" },
                    });
                });

                var searchModel = new SearchParameters();
                // The general filter takes the rewritten items, and EQUIPMENT_NO items go into a
                // separate condition below with their field left unmapped. Each condition is
                // prefixed with " AND " only when it has items.
                searchModel.QueryModel.Items = queryparameters.QueryModel.Items.Where(w => w.Field != "EQUIPMENT_NO").ToList();

                if (searchModel.QueryModel.Items.Any())
                {
                    var condition = @" AND " + searchModel.GetSqlWhere();
                    conditionstr = condition;
                }

                var eqpsearchModel = new SearchParameters();
                eqpsearchModel.QueryModel.Items = queryparameters.QueryModel.Items.Where(w => w.Field == "EQUIPMENT_NO").ToList();

                if (eqpsearchModel.QueryModel.Items.Any())
                {
                    var condition = @" AND " + eqpsearchModel.GetSqlWhere();
                    eqpconditionstr = condition;
                }

            }
            var pageStr = string.Empty;
            var pageSort = string.Empty;
            var orderby = string.Empty;
            if (queryparameters.PageInfo != null)
            {
                if (queryparameters.PageInfo.PageSize > 0)
                {
                    var page = queryparameters.PageInfo;
                    // The offset is zero-based. CurrentPage 3 with PageSize 20 gives offset 40 and
                    // " LIMIT 40,20". A PageSize of zero or less adds no LIMIT.
                    var pageIndex = (page.CurrentPage - 1) * page.PageSize;
                    pageStr = string.Format(@" LIMIT {0},{1}", pageIndex, page.PageSize);
                }
                // The sort is used only when SortField passes IsSafeSortField. An empty or
                // rejected SortField falls back to the default order by R.RECEIPT_ID DESC.
                if (!string.IsNullOrEmpty(queryparameters.PageInfo.SortField) && IsSafeSortField(queryparameters.PageInfo.SortField))
                {

                    // Each comma-separated sort piece is passed through GetDbField, and the
                    // results are joined with commas into pageSort.
                    var sortfields = queryparameters.PageInfo.SortField.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                    foreach (var f in sortfields)
                    {
                        if (string.IsNullOrEmpty(pageSort))
                        {
                            pageSort = GetDbField(f, new Dictionary<Type, string>
                                {
                                    { typeof(receipt), "R" },
                                    { typeof(receipt_equipment_detail), "RED" },
                                    { typeof(receipt_detail_lpn), "RDL" },
                                    { typeof(receipt_udf), "RU" },
                                    { typeof(receipt_detail), "RD" },
                                });
                        }
                        else
                        {
                            pageSort = string.Format("{0},{1}", pageSort, GetDbField(f, new Dictionary<Type, string>
                                {
                                    { typeof(receipt), "R" },
                                    { typeof(receipt_equipment_detail), "RED" },
                                    { typeof(receipt_detail_lpn), "RDL" },
                                    { typeof(receipt_udf), "RU" },
                                    { typeof(receipt_detail), "RD" },
                                }));
                        }
                    }
                    if (!string.IsNullOrEmpty(pageSort))
                    {
                        pageSort = string.Format(" ORDER BY {0} ", pageSort);
                    }
                    // orderby keeps the unmapped SortField text, for the fifth placeholder of the
                    // template.
                    orderby = string.Format(" ORDER BY {0} ", queryparameters.PageInfo.SortField);

                }
                else
                {
                    // When PageInfo is null, this branch is never reached, so pageStr, pageSort
                    // and orderby all stay empty.
                    pageSort = " ORDER BY R.RECEIPT_ID DESC";
                }
            }

            var crudRepository = unity.Resolve<CrudRepositoryBase>();

            var sql = string.Format(DBCustomizationSql.RECEIPT_CHECK_RECEIVING, conditionstr, eqpconditionstr, pageStr, pageSort, orderby);

            var list = crudRepository.SqlQuery<TorbezaCheckReceivingQuery>(sql);
            return list;
        }

        /// <summary>
        /// Accepts only comma-separated identifiers of letters, digits and underscores. Each may be
        /// followed by ASC or DESC in any case, and a trailing comma and surrounding spaces are
        /// allowed. "RECEIPT_ID desc, LINE_ID" matches, while "A;B" or an empty string does not.
        /// </summary>
        private static bool IsSafeSortField(string sortField)
        {
            return Regex.IsMatch(sortField, @"^\s*[A-Za-z0-9_]+(\s+(ASC|DESC))?\s*(,\s*[A-Za-z0-9_]+(\s+(ASC|DESC))?\s*)*,?\s*$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Pages shipping_equipment_detail rows with the given search parameters and maps each row
        /// to a DTO.
        /// </summary>
        public List<ShippingEquipmentDetailQueryDTO> GetShippingEquipmentDetail(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var pallet = string.Empty;
            var unity = UnityTool.GetUnityContainer(ref wh);
            var crudRepository = unity.Resolve<CrudRepository<shipping_equipment_detail>>();

            var dbList = crudRepository.GetByPage(queryparameters).ToList();

            var dtoList = new List<ShippingEquipmentDetailQueryDTO>();

            dbList.ForEach(f =>
            {
                var dto = new ShippingEquipmentDetailQueryDTO();
                WmsAutoMapper.Mapper.Map(f, dto);
                // ToConvertValue returns an object that replaces dto before it is added to the
                // list.
                dto = dto.ToConvertValue<ShippingEquipmentDetailQueryDTO>(true);
                dtoList.Add(dto);
            });

            return dtoList;


        }

        /// <summary>
        /// Resolves TorbezaService from the warehouse container and returns its result for the same
        /// search parameters unchanged.
        /// </summary>
        public List<VShippingEquipmentDetailQueryDTO> GetShippingEquipmentList(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            var torbezaService = unity.Resolve<TorbezaService>();

            var vlist = torbezaService.GetShippingEquipmentList(queryparameters);

            return vlist;
        }
       

    }

}
