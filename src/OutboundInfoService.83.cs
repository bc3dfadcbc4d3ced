/*
 * Supports manual allocation for outbound shipping order lines. GetManualAllocateGroupData builds
 * a SQL WHERE fragment from screen filters, LOC search items and shipping rules, then runs a
 * grouped inventory query and numbers the rows. GetManualAllocateData turns the groups the user
 * picked into OR-joined conditions and lists individual inventory rows, prefilled with the order
 * line's pack, unit and transport data. SaveSplitAllocateDetail splits a pick row, and the
 * CreatePickTask overloads pass work to WaveAppService. GetOrderBy adds the optional sort clause
 * to both queries.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using SCM.Contract.WMS7.IService.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Sch;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IService.IOutboundInfoService
    {

        /// <summary>
        /// Copies the pack fields onto every row in place through Extend, so an empty list leaves
        /// nothing changed.
        /// </summary>
        static void SetPackInfo(List<ShippingPickDetailQueryDTO> shippingpicklist, PackInfo pack)
        {
            foreach (var item in shippingpicklist)
            {
                item.Extend<ShippingPickDetailQueryDTO, PackInfo>(pack);
            }
        }

        /// <summary>
        /// With a replacement ratio, the pack comes from the sku pack service initialised with its
        /// PackId, and both UOM_ID and EA_UOM_ID take the EA pack's unit. Without one, the order
        /// line's own pack fields are used as they are. In both cases a missing PACK_QTY becomes 0
        /// through GetValueOrDefault.
        /// </summary>
        PackInfo GetPickInfo(IWmsWorkContext unity, shipping_order_detail shippingOrderDetail, SkuReplaceRatioQty replaceRatio = null)
        {
            var skuPackService = unity.Resolve<ISkuPackService>();
            if (replaceRatio != null)
            {
                // Init has to run before EAPack and PackId are read below.
                skuPackService.Init(replaceRatio?.PackId);
                return new PackInfo()
                {
                    UOM_ID = skuPackService.EAPack.UOM_ID,
                    EA_UOM_ID = skuPackService.EAPack.UOM_ID,
                    PACK_ID = skuPackService.PackId,
                    PACK_QTY=skuPackService.EAPack.PACK_QTY.GetValueOrDefault()
                };
            }
            return new PackInfo()
            {
                EA_UOM_ID = shippingOrderDetail.EA_UOM_ID,
                PACK_ID = shippingOrderDetail.PACK_ID,
                PACK_QTY = shippingOrderDetail.PACK_QTY.GetValueOrDefault(),
                UOM_ID = shippingOrderDetail.UOM_ID
            };
        }

        /// <summary>
        /// 创建拣货任务事件日志
        /// </summary>
        /// <param name="unity">容器</param>
        /// <param name="pickTaskDetails">拣货任务明细集合</param>
        void SendEventLog(IWmsWorkContext unity, List<shipping_pick_detail> pickTaskDetails)
        {
            // The event code is registered once before the loop. Each pick detail is then mapped
            // to a message DTO and saved, and every log is keyed by the first detail's
            // SHIPPING_ORDER_ID.
            MessageTool mt = this.Unity.Resolve<MessageTool>();
            mt.RegisterStandardPostEventCode(StandardPostEventCode.OUT_POST_CREATE_PICK_TASK);
            foreach (var pickTaskDetail in pickTaskDetails)
            {
                mt.SaveStandardPostEventLog(
                    Mapper.Map<shipping_pick_detail, ShippingPickDetailMessageDTO>(pickTaskDetail),
                    pickTaskDetails.FirstOrDefault().SHIPPING_ORDER_ID);
            }
        }

        /// <summary>
        /// 创建拣货任务
        /// </summary>
        void CreatePickTask(IWmsWorkContext unity, List<string> pickIds)
        {
            // Failures are logged and swallowed, so the caller carries on even when no pick task
            // is created.
            try
            {
                var waveAppService = unity.Resolve<WaveAppService>();
                waveAppService.ManualCreateWavePickTask(pickIds);
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException("手工分配生成拣货任务失败:", ex);
            }
        }

        /// <summary>
        /// 按备货明细创建拣货任务
        /// </summary>
        void CreatePickTask(IWmsWorkContext unity, List<shipping_stockup_detail> stockupDetails)
        {
            // As in the pick-id overload, errors from wave pick task creation are only logged and
            // never reach the caller.
            try
            {
                unity.Resolve<WaveAppService>().ManualCreateWavePickTask(stockupDetails);
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException("手工备货生成拣货任务失败:", ex);
            }
        }

        /// <summary>
        /// 拆分分配明细: splitQty moves off the allocated pick row into a new pick row (a new
        /// PICK_ID, the rest copied), which is returned; the caller commits.
        /// </summary>
        public shipping_pick_detail SaveSplitAllocateDetail(IWmsWorkContext unity, string pickId, decimal splitQty)
        {
            var pickRepo = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var pick = pickRepo.GetByID(pickId);
            // All fields are copied from the existing row, and the copy then gets its own PICK_ID
            // from the SHIPPING_PICK_DETAIL sequence. The new row carries splitQty and the
            // original keeps the rest through GetDecReduce. For example, 10 allocated with a split
            // of 4 leaves 6 on the old row and 4 on the new one.
            var newPick = CommonMethod.MapData(pick, new shipping_pick_detail());
            newPick.PICK_ID = unity.Resolve<NextNumGenService>().GenNextNumStr("SHIPPING_PICK_DETAIL");
            newPick.ALLOCATED_QTY = splitQty;
            pick.ALLOCATED_QTY = CommonMethod.GetDecReduce(pick.ALLOCATED_QTY, splitQty);
            AutoFillModelData(newPick);
            AutoFillModelData(pick, true);
            // Insert and update are only queued here; nothing is committed until the caller
            // commits the unit of work.
            pickRepo.Insert(newPick);
            pickRepo.Update(pick);
            return newPick;
        }


        static string GetOrderBy(string sortField)
        {
            // Accepts only letters, digits, underscores, dots, commas and whitespace. "SKU_ID
            // DESC, LOC" becomes " ORDER BY SKU_ID DESC, LOC", while an empty value or one like
            // "LOC;" gives no sort clause at all.
            if (string.IsNullOrEmpty(sortField) || !Regex.IsMatch(sortField, @"^[A-Za-z0-9_.,\s]+$"))
            {
                return "";
            }
            return " ORDER BY " + sortField;
        }

        #region 手工分配获取库存列表(按SKU+库位/SKU+属性汇总)
        /// <summary>
        /// 手工分配获取库存列表(按SKU+库位/SKU+属性汇总)
        /// </summary>
        public List<ManualAllocateQueryDTO> GetManualAllocateGroupData(string shippingorderid, string lined, ShippingPickDetailEditDTO ShippingPickDTO, SearchParameters seachParameters)
        {
            string strWhere = string.Empty;

            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            CrudRepository<manual_allocate> manual_allocate_repo = unity.Resolve<CrudRepository<manual_allocate>>();
            CrudRepository<shipping_order_detail> shipping_order_detail_repo = unity.Resolve<CrudRepository<shipping_order_detail>>();
            OutboundCommonMethod OutboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            OutboundFunction outboundFunction = unity.Resolve<OutboundFunction>();
            UnitOfWork<scmwmsContext> UOW = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // lined must parse as a decimal, or decimal.Parse throws. Together with the order id
            // it forms the key of the order line.
            decimal lineid = decimal.Parse(lined);
            shipping_order_detail shipping_order_detail = shipping_order_detail_repo.GetByID(shippingorderid, lineid);

            string strshippingrulecheck = "";
            //1、界面查询条件: 
            if (ShippingPickDTO != null)
            {
                //LOT_ATTRIBUTE
                strWhere += CommonMethod.GetDtoToSearchSqlWhere<ShippingPickDetailEditDTO, lot_attribute>(ShippingPickDTO, "LOT_ATTRIBUTE");
                //INV
                strWhere += CommonMethod.GetDtoToSearchSqlWhere<ShippingPickDetailEditDTO, inv_lot_loc_lpn_case>(ShippingPickDTO, "INV_LOT_LOC_LPN_CASE", false);
            }

            if (seachParameters != null)
            {
                // Only LOC search items are honoured here. They are renamed to
                // INV_LOT_LOC_LPN_CASE.LOC so the generated condition names that table, and all
                // other query fields are ignored.
                if (seachParameters.QueryModel.Items.Any(a => a.Field == "LOC" && !string.IsNullOrWhiteSpace(a.Value.ToString())))
                {
                    //转换WMS条件查询
                    SearchParameters tempSearch = new SearchParameters();
                    seachParameters.QueryModel.Items
                        .Where(a => a.Field == "LOC" && !string.IsNullOrWhiteSpace(a.Value.ToString()))
                        .ForEach(f => tempSearch.QueryModel.Items.Add(new ConditionItem()
                        {
                            Field = "INV_LOT_LOC_LPN_CASE.LOC",
                            Method = f.Method,
                            Value = f.Value
                        }));

                    strWhere += " AND " + string.Format("{0}", tempSearch.GetSqlWhere());
                }
            }

            // Setting SYS-10025 for the line's owner lists extra lot attribute columns, separated
            // by commas. For example, "LOT01,LOT02" becomes
            // ",LOT_ATTRIBUTE.LOT01,LOT_ATTRIBUTE.LOT02". If the setting is missing or blank,
            // groupsetting stays empty and only the template's own columns are used.
            var PARAM234 = CacheMethod.GetSetting("SYS-10025", shipping_order_detail.OWNER_ID, unity);
            var groupsetting = "";
            if (PARAM234 != null && !string.IsNullOrWhiteSpace(PARAM234.VALUE))
            {
                List<string> listSetting = PARAM234.VALUE.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                List<string> listField = new List<string>();
                if (listSetting.Count > 0)
                {
                    listSetting.ForEach(f => listField.Add(string.Format("{0}.{1}", "LOT_ATTRIBUTE", f)));
                }
                groupsetting = "," + string.Join(",", listField.ToArray());

            }

            // The shipping rule check returns extra WHERE text for allocation, which is appended
            // as is when it is not empty.
            strshippingrulecheck = OutboundCommonMethod.ShippingRuleCheck(shipping_order_detail, "Allocate", unity);

            if (!string.IsNullOrEmpty(strshippingrulecheck))
            {
                strWhere += strshippingrulecheck;
            }

            // The SQL template is chosen for the current database. groupsetting fills the first
            // placeholder and the WHERE text the second, and the optional sort clause is added
            // after the formatted SQL.
            List<manual_allocate> LocationList1 = manual_allocate_repo.SqlQuery(string.Format(DBSql.GetSqlByDB(UOW.DataContext, "GrpByLocSkuOrLotAttr"), groupsetting, strWhere) + GetOrderBy(seachParameters?.PageInfo?.SortField), null);

            // SEQ_NO numbers the rows 1, 2, 3 and so on, in the order the query returned them.
            int idx = 1;
            LocationList1.ForEach(f => f.SEQ_NO = (idx++).ToString());

            List<ManualAllocateQueryDTO> LocationListdata = WmsAutoMapper.Mapper.Map<List<manual_allocate>, List<ManualAllocateQueryDTO>>(LocationList1);
            LocationListdata.ForEach(d =>
            {
                // Lot attribute values on each row are converted through ConvertDtoLotOptions for
                // that row's owner and SKU.
                CommonMethod.ConvertDtoLotOptions<ManualAllocateQueryDTO>(d.OWNER_ID, d.SKU_ID, d, unity, true);
            });
            return LocationListdata;
        }
        #endregion

        /// <param name="BatchList">明细产品上点增/删产品以外点击移动时所选择的批次传进来</param>
        public List<ShippingWhDetailQueryDTO> GetManualAllocateData(string shippingorderid, string lined, List<ManualAllocateQueryDTO> BatchList, SearchParameters seachParameters)
        {
            string strWhere = string.Empty; ;
            var unity = UnityTool.GetUnityContainer();

            // The repositories all come from one container, so their reads share that container's
            // unit of work.
            CrudRepository<shipping_order_detail> crudShippingOrderDetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            CrudRepository<shipping_transport> shippingTransportRepository = unity.Resolve<CrudRepository<shipping_transport>>();
            CrudRepository<shipping_pick_detail> crudPickTaskDetailRepository = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            CrudRepository<shipping_detail_lot> shippingdetaillotRepo = unity.Resolve<CrudRepository<shipping_detail_lot>>();
            NextNumGenService NextNumGenService = unity.Resolve<NextNumGenService>();
            OutboundCommonMethod OutboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            OutboundFunction outboundFunction = unity.Resolve<OutboundFunction>();
            UnitOfWork<scmwmsContext> UOW = unity.Resolve<UnitOfWork<scmwmsContext>>();

            List<ShippingWhDetailQueryDTO> ShippingWhDetailQueryDTOResults = new List<ShippingWhDetailQueryDTO>();

            // The transport record may be absent. In that case DOOR, STOP and ROUTE are set to
            // empty strings below.
            shipping_transport transport = shippingTransportRepository.GetByID(shippingorderid);
            decimal lineid = decimal.Parse(lined);
            shipping_order_detail detail = crudShippingOrderDetailRepository.GetByID(shippingorderid, lineid);
            shipping_detail_lot shipping_detail_lot = shippingdetaillotRepo.GetByID(shippingorderid, lineid);

            //1、界面查询条件: 
            if (BatchList.Count > 0)
            {
                // Each selected group is turned into an AND-chained condition built from its
                // inventory and lot attribute fields.
                List<string> StrBatchList = new List<string>();
                foreach (var entity in BatchList)
                {
                    string strField1 = "";
                    //LOT_ATTRIBUTE
                    strField1 += CommonMethod.GetDtoToSearchSqlWhere<ManualAllocateQueryDTO, inv_lot_loc_lpn_case>(entity, "INV_LOT_LOC_LPN_CASE", false);
                    //INV
                    strField1 += CommonMethod.GetDtoToSearchSqlWhere<ManualAllocateQueryDTO, lot_attribute>(entity, "LOT_ATTRIBUTE", false);
                    // Cuts off everything up to and including the first "AND" so that the groups
                    // can be joined with OR. Two groups give " AND ((a AND b) OR (c AND d)) ".
                    strField1 = strField1.Substring(strField1.IndexOf("AND") + 3);

                    StrBatchList.Add(string.Format("({0})", strField1));
                }
                strWhere += string.Format(" AND ({0}) ", string.Join(" OR ", StrBatchList.ToArray()));
            }

            #region 查询条件
            if (seachParameters != null)
            {
                // This is the same LOC-only translation as in the grouped query, so both lists are
                // filtered by location in the same way.
                if (seachParameters.QueryModel.Items.Any(a => a.Field == "LOC" && !string.IsNullOrWhiteSpace(a.Value.ToString())))
                {
                    //转换WMS条件查询
                    SearchParameters tempSearch = new SearchParameters();
                    seachParameters.QueryModel.Items
                        .Where(a => a.Field == "LOC" && !string.IsNullOrWhiteSpace(a.Value.ToString()))
                        .ForEach(f => tempSearch.QueryModel.Items.Add(new ConditionItem()
                        {
                            Field = "INV_LOT_LOC_LPN_CASE.LOC",
                            Method = f.Method,
                            Value = f.Value
                        }));

                    strWhere += " AND " + string.Format("{0}", tempSearch.GetSqlWhere());
                }

            }
            #endregion

            string strshippingrulecheck = "";
            // Allocation shipping rules narrow this list in the same way as the grouped list, so a
            // row can only show here if its group could show there.
            strshippingrulecheck = OutboundCommonMethod.ShippingRuleCheck(detail, "Allocate", unity);

            if (!string.IsNullOrEmpty(strshippingrulecheck))
            {
                strWhere += strshippingrulecheck;
            }

            // The owner id and SKU id of the line are passed to the GETMANUALALLOCATE template
            // together with the combined WHERE text and sort clause. The resulting table is read
            // into a DataTable and then mapped to DTOs.
            var dt = CommonMethod.GetDataDt(UOW.DataContext, DBSql.GetOutBoundSql("GETMANUALALLOCATE", UOW.DataContext.Database, new[] { detail.OWNER_ID, detail.SKU_ID, strWhere + GetOrderBy(seachParameters?.PageInfo?.SortField) }), false);

            List<ShippingWhDetailQueryDTO> results = OutboundCommonMethod.DataTableToList<ShippingWhDetailQueryDTO>(dt);

            // Suggested line numbers start at 1 and go up by one per row, in query order.
            decimal nums = decimal.One;

            // Each row is prefilled as a new, unallocated suggestion. It gets a fresh GUID in hex
            // form, status New, ALLOCATED_QTY 0, and the order line's id, SKU name, pack and
            // units, so that the screen only has to fill in quantities.
            results.ForEach(entity =>
            {
                entity.GUID = Guid.NewGuid().ToString("N");
                entity.ORDER_STATUS_SC = OrderStatus.New;
                entity.WH_ID = detail.WH_ID;
                entity.SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID;
                entity.ALLOCATED_QTY = decimal.Zero;
                entity.ORDER_LINE_ID = detail.LINE_ID;

                entity.SKU_NAME = detail.SKU_NAME;
                entity.PACK_ID = detail.PACK_ID;
                entity.PACK_QTY = detail.PACK_QTY;
                entity.UOM_ID = detail.UOM_ID;
                entity.EA_UOM_ID = detail.EA_UOM_ID;

                //建议项次号
                entity.SEQ_NO = nums;
                entity.DOOR = transport != null ? transport.DOOR : "";
                entity.STOP = transport != null ? transport.STOP : "";
                entity.ROUTE = transport != null ? transport.ROUTE : "";
                // The target case and LPN default to the row's source CASE_ID and LPN_ID.
                entity.TO_CASE_ID = entity.CASE_ID;
                entity.TO_LPN_ID = entity.LPN_ID;
                nums++;


                CommonMethod.ConvertDtoLotOptions<ShippingWhDetailQueryDTO>(entity.OWNER_ID, entity.SKU_ID, entity, unity, true);

                ShippingWhDetailQueryDTOResults.Add(entity);
            });
            // Rows come back in the order the query returned them, each with its converted lot
            // options.
            return ShippingWhDetailQueryDTOResults;
        }
    }
}
