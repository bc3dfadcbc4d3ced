/*
 * Manages delivery orders, meaning road_order headers and their road_order_detail lines: reading,
 * saving, deleting, bulk-importing lines and saving a drag-and-drop line order. Reads go through
 * BaseDataServiceEx, which maps entities to DTOs. Writes map DTOs onto entities with
 * WmsAutoMapper, run the auto-fill step and are then persisted by committing the unit of work.
 * Detail lines are keyed by ROAD_ORDER_ID plus a numeric LINE_ID, and new lines take the next
 * number after the order's highest. The domain methods keep one header in instance state, so Init
 * must run before Sort for Sort to use saved customer order.
 */
using Quantum.FrameWork.Caching;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Domain;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Document;
using SCM.WMS7.Service.IDocument;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Serialization;

namespace SCM.WMS7.Service.TaskPerformance
{
    /// <summary>
    /// 送货单
    /// </summary>
    public class RoadOrderManageService : BaseService, IRoadOrderManageService
    {
        BaseDataServiceEx _baseDataEx;
        UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitofWork;
        CrudRepositoryBase _crud;
        IWmsWorkContext _unity;
        UdfMethod _udfmethod;
        /// <summary>
        /// Aggregate state set by Init and read by Sort; it lives on the service instance, so calls
        /// using it depend on the same instance having been initialised.
        /// </summary>
        string roadOrderId;
        road_order order;

        public RoadOrderManageService(
            BaseDataServiceEx baseDataEx,
            UnitOfWork<scmwmsContext> unitOfWork,
            CrudRepositoryBase _crud,
            IWmsWorkContext unity,
            UdfMethod udfmethod)
        {
            _baseDataEx = baseDataEx;
            _unitofWork = unitOfWork;
            this._crud = _crud;
            _unity = unity;
            _udfmethod = udfmethod;
        }

        /// <summary>
        /// Fills common fields in two passes: first the work-context-based CommonMethod fill, then
        /// the base service fill.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }
        /// <summary>
        /// 查询送货单
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public RoadOrderEditDTO GetRoadOrderById(string id)
        {
            return _baseDataEx.GetEditModel<road_order, RoadOrderEditDTO>(id);
        }

        /// <summary>
        /// 查询送货单
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<RoadOrderQueryDTO> GetRoadOrderQueryByParam(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<road_order, RoadOrderQueryDTO>(searchParameters);
        }

        /// <summary>
        /// 查询送货单明细
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<RoadOrderDetailQueryDTO> GetRoadOrderDetailQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<road_order_detail, RoadOrderDetailQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 根据主键获取明细
        /// </summary>
        /// <param name="roadId"></param>
        /// <returns></returns>
         public RoadOrderDetailEditDTO GetRoadOrderDetailEditDTOById(params object[] roadId)
        {
            return _baseDataEx.GetEditModel<road_order_detail, RoadOrderDetailEditDTO>(roadId);
        }

        /// <summary>
        /// 保存送货单
        /// </summary>
        /// <param name="roadOrderEdit"></param>
        /// <returns></returns>
        public bool SaveRoadOrderEditDTO(RoadOrderEditDTO roadOrderEdit)
        {
            // The DTO's ROAD_ORDER_ID decides the branch: no stored header with that key means
            // insert, otherwise the loaded header is overwritten.
            string ID = roadOrderEdit.ROAD_ORDER_ID;
            road_order roadModel = _crud.GetByID<road_order>(ID);
            //判断如果是新增 进行操作
            if(roadModel == null)
            {
                roadModel = new SCM.WMS7.Model.Models.road_order();
                WmsAutoMapper.Mapper.Map<RoadOrderEditDTO, road_order>(roadOrderEdit, roadModel);
                AutoFillModelData(roadModel);
                roadModel.ConvertNULL(true);
                _crud.Insert<road_order>(roadModel);

            }else
            {
                // The existing header is changed in place; no Insert or Update call is made before
                // the commit.
                WmsAutoMapper.Mapper.Map<RoadOrderEditDTO, road_order>(roadOrderEdit, roadModel);
                AutoFillModelData(roadModel);
                roadModel.ConvertNULL(true);
            }
            _unitofWork.Commit(true);
            return true;
        }

        /// <summary>
        /// 保存送货单明细: like SaveRoadOrderEditDTO, an unknown line (by ROAD_ORDER_ID and LINE_ID)
        /// is inserted, as the order's next LINE_ID, and a known one is changed in place.
        /// </summary>
        public bool SaveRoadOrderDetail(RoadOrderDetailEditDTO args)
        {
            // Lookup uses the composite key in the order ROAD_ORDER_ID, LINE_ID.
            road_order_detail detail = _crud.GetByID<road_order_detail>(args.ROAD_ORDER_ID, args.LINE_ID);
            if (detail == null)
            {
                detail = new road_order_detail();
                WmsAutoMapper.Mapper.Map<RoadOrderDetailEditDTO, road_order_detail>(args, detail);
                detail.LINE_ID = _crud.GetQueryableByQuery<road_order_detail>(n => n.ROAD_ORDER_ID == args.ROAD_ORDER_ID)
                    .Select(n => (decimal?)n.LINE_ID).Max().GetValueOrDefault() + 1;
                AutoFillModelData(detail);
                detail.ConvertNULL(true);
                _crud.Insert<road_order_detail>(detail);
            }
            else
            {
                WmsAutoMapper.Mapper.Map<RoadOrderDetailEditDTO, road_order_detail>(args, detail);
                AutoFillModelData(detail);
                detail.ConvertNULL(true);
            }
            _unitofWork.Commit(true);
            return true;
        }

        /// <summary>
        /// 删除明细
        /// </summary>
        /// <param name="roadDetailList"></param>
        /// <returns></returns>
        public bool DeleteRoadOrderDetail(List<RoadOrderDetailQueryDTO> roadDetailList)
        {
            // Each entry deletes one line by its composite key, with LINE_ID passed as text; a
            // single commit follows the whole loop.
            foreach(RoadOrderDetailQueryDTO x in roadDetailList)
            {
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "ROAD_ORDER_DETAIL", new List<string> { "ROAD_ORDER_ID", "LINE_ID"}, new List<string> { x.ROAD_ORDER_ID,x.LINE_ID.ToString() });
            }
            _unitofWork.Commit(true);
            return true;
        }

        /// <summary>
        /// 删除主单据
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteRoadOrder(List<string> ids)
        {
            var re = new List<SyncResult>();
            // Each id is handled on its own: its detail lines are deleted before its header, then
            // that id is committed. A failure adds an IS_OK "N" entry with the exception message
            // and moves on to the next id, so the result has one SyncResult per input id.
            foreach (string x in ids)
            {
                try
                {
                    var keys = new List<string> { "ROAD_ORDER_ID" };
                    var values = new List<string> { x };
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "ROAD_ORDER_DETAIL", keys, values);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "ROAD_ORDER", keys, values);
                    _unitofWork.Commit(true);
                    re.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = x,
                        DATA_LINE_ID = "",
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });
                }
                catch (Exception ex)
                {
                    re.Add(new SyncResult { WH_ID = "", DATA_ID = x, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return re;
        }

        /// <summary>
        /// 导入送货单
        /// </summary>
        /// <param name="id"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        public List<object> ImportRoadOrderDetail(string id, List<RoadOrderDetailImportDTO> items)
        {
            Utility.GetLoginUser();
            // This method resolves its own CrudRepositoryBase and unit of work from the container
            // and uses them, not the injected fields, for every read, insert and commit below.
            var unit = UnityTool.GetUnityContainer();
            var _crud = unit.Resolve<CrudRepositoryBase>();
            var _unitofWork = unit.Resolve<UnitOfWork<scmwmsContext>>();
            // Each error entry is a two-element list: the offending import row and its message
            // text. A null or empty items list returns an empty list.
            List<object> errorrows = new List<object>();
            if (items != null && items.Count > 0)
            {
                List<string> custId = items.Select(n => n.CUSTOMER_ID).ToList();
                road_order_detail DetailDto = null;
                // Existing lines for the imported customers are loaded once, before the loop, and
                // are matched to rows by CUSTOMER_ID.
                List<road_order_detail> detail = _crud.GetByQuery<road_order_detail>(n => n.ROAD_ORDER_ID == id && custId.Contains(n.CUSTOMER_ID)); //判断是查找明细
                List<road_order_detail> detailall = _crud.GetByQuery<road_order_detail>(s => s.ROAD_ORDER_ID == id);
                // The line with the highest LINE_ID seeds sortid. With no lines sortid is 0, so
                // the first new line becomes 1. With lines up to 3, two new customers get 4 and 5.
                road_order_detail maxline = detailall.FirstOrDefault(x => x.LINE_ID == detailall.Max(xx => xx.LINE_ID));
                decimal sortid = maxline == null ? 0 : maxline.LINE_ID;
                // All referenced customers are fetched in one query so that each row can be
                // validated without a further lookup.
                var cmdata = _crud.GetByIDs<customer>(s => s.CUSTOMER_ID, custId, false).ToList(); //读取客户

                for (int i = 0; i < items.Count; i++)
                {
                    RoadOrderDetailImportDTO item = items[i];
                    // Checks run in a fixed order: SORT_ID present, CUSTOMER_ID present, customer
                    // found, customer active, then name match. The first failure records the row
                    // and skips to the next one.
                    try
                    {
                        if (string.IsNullOrEmpty(item.SORT_ID))
                        {
                            errorrows.Add(new List<object>() { item, C.R("TaskPerformance_000827") });// 顺序号为空
                            continue;
                        }
                        if (string.IsNullOrEmpty(item.CUSTOMER_ID))
                        {
                            errorrows.Add(new List<object>() { item, C.R("TaskPerformance_000828") });// 客户编码为空
                            continue;
                        }
                        List<customer> cmTmp = cmdata.Where(s => s.CUSTOMER_ID == item.CUSTOMER_ID).ToList();
                        if (cmTmp == null || cmTmp.Count < 1)
                        {
                            errorrows.Add(new List<object>() { item, string.Format(C.R("TaskPerformance_000829"), item.CUSTOMER_ID) });// 客户编码无效
                            continue;
                        }
                        //判断客户编码
                        if ("Y" != cmTmp.FirstOrDefault().IS_ACTIVE)
                        {
                            errorrows.Add(new List<object>() { item, string.Format(C.R("TaskPerformance_000830"), item.CUSTOMER_ID) });// 客户编码无效
                            continue;
                        }
                        // The name is compared only when the import supplies one, and both sides
                        // are trimmed first.
                        if (!string.IsNullOrEmpty(item.CUSTOMER_NAME) && cmTmp.FirstOrDefault().CUSTOMER_NAME.Trim() != item.CUSTOMER_NAME.Trim())
                        {
                            errorrows.Add(new List<object>() { item, string.Format(C.R("TaskPerformance_000831"), item.CUSTOMER_ID, item.CUSTOMER_NAME) });// 客户编码与客户名称不匹配
                            continue;
                        }

                        // query ----------------
                        DetailDto = detail.FirstOrDefault(n => n.CUSTOMER_ID == item.CUSTOMER_ID);
                        if (DetailDto == null)
                        {
                            // A customer without an existing line gets a new line numbered from
                            // the running sortid counter. sortid advances only here, so updated
                            // rows do not consume numbers.
                            DetailDto = WmsAutoMapper.Mapper.Map<RoadOrderDetailImportDTO, road_order_detail>(item);
                            DetailDto.ROAD_ORDER_ID = id;
                            DetailDto.LINE_ID = sortid + 1;
                            sortid++;
                            if (string.IsNullOrEmpty(DetailDto.CUSTOMER_NAME))
                                DetailDto.CUSTOMER_NAME = cmTmp.FirstOrDefault().CUSTOMER_NAME;
                            DetailDto.AutoFillModelData(_unity, true);
                            _crud.Insert<road_order_detail>(DetailDto);
                        }
                        else
                        {
                            // The import values are mapped onto the existing line, and then
                            // ROAD_ORDER_ID and LINE_ID are set back to the stored line's values,
                            // so the mapping cannot move the row to another key.
                            WmsAutoMapper.Mapper.Map<RoadOrderDetailImportDTO, road_order_detail>(item, DetailDto);
                            var q = detail.Where(s => s.CUSTOMER_ID == item.CUSTOMER_ID).FirstOrDefault();
                            DetailDto.ROAD_ORDER_ID = id;
                            DetailDto.LINE_ID = q.LINE_ID;
                            // A blank name after mapping is taken from the customer master record.
                            if (string.IsNullOrEmpty(DetailDto.CUSTOMER_NAME))
                                DetailDto.CUSTOMER_NAME = cmTmp.FirstOrDefault().CUSTOMER_NAME;
                        }
                        DetailDto.AutoFillModelData(_unity, true);
                        // Each row is committed separately, so rows saved before a failing row
                        // stay saved.
                        _unitofWork.Commit(true);
                    }
                    catch (Exception ex)
                    {
                        errorrows.Add(new List<object>() { item, ex.Message });
                    }
                }
            }
            return errorrows;
        }

        /// <summary>
        /// 拖拽排序
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public bool DragSortSave(List<RoadOrderDetailQueryDTO> list)
        {
            // All lines are assumed to belong to the first entry's order. An empty list makes
            // FirstOrDefault return null, and reading ROAD_ORDER_ID then throws a
            // NullReferenceException.
            var id = list.FirstOrDefault().ROAD_ORDER_ID;
            _crud.GetByQuery<road_order_detail>(s => s.ROAD_ORDER_ID == id).ForEach(f =>
            {
                // Stored lines are matched to the list by LINE_ID, and only SORT_ID is copied.
                // Stored lines missing from the list keep their current SORT_ID.
                var roadOrderDetail = list.FirstOrDefault(l => l.LINE_ID == f.LINE_ID);
                if (roadOrderDetail != null)
                {
                    f.SORT_ID = roadOrderDetail.SORT_ID;
                    AutoFillModelData(f);
                    _crud.Update<road_order_detail>(f);
                }
            });
            _unitofWork.Commit(true);

            return true;
        }

        #region 【领域方法】
        /// <summary>
        /// 初始化方法，初始化聚合物用。
        /// </summary>
        /// <param name="roadId"></param>
        public void Init(string roadId)
        {
            // Stores the id and loads the header through Get. If no header exists, order becomes
            // null, and Sort then falls back to plain alphabetical order.
            roadOrderId= roadId;
            Init(Get(roadOrderId));
        }

        public void Init(road_order roadOrder)
        {
            order = roadOrder;
        }

        public road_order Get(string roadOrderId)
        {
            return _crud.GetByID<road_order>(roadOrderId);
        }

        public List<road_order_detail> GetDetail(string roadOrderId, Expression<Func<road_order_detail, bool>> query)
        {
            // The order-id filter is always applied, and the optional predicate narrows the query
            // further before it runs.
            var dbQuery = _crud.GetQueryableByQuery<road_order_detail>(n => n.ROAD_ORDER_ID == roadOrderId, false);
            if (query != null)
            {
                dbQuery = dbQuery.Where(query);
            }
            return dbQuery.ToList();
        }

        /// <summary>
        /// 对于当前主表数据已经过排序的订单，需传入当前批次的客户id，然后根据排序返回一个排序后的客户id集合
        /// </summary>
        /// <param name="customerIds">当前批次的客户id集合</param>
        /// <returns>数据已经实现的客户id在前，新的客户id在后的id集合</returns>
        public List<string> Sort(List<string> customerIds)
        {
            // Null input returns a new empty list, and empty input is returned as is.
            if (customerIds == null || customerIds.Count == 0)
            {
                return customerIds ?? new List<string>();
            }
            // New customers end up in ascending string order.
            var sortCustomerIds = customerIds.OrderBy(n => n).ToList();
            // Saved positions are used only when Init has loaded a header whose IS_ACTIVE is "Y".
            if (order != null && order.IS_ACTIVE == "Y")
            {
                //获取已经保存客户的顺序，并排序
                var saveSortIds = GetDetail(order.ROAD_ORDER_ID, n => n.IS_ACTIVE == "Y" && sortCustomerIds.Contains(n.CUSTOMER_ID)).OrderBy(n => n.SORT_ID).Select(n => n.CUSTOMER_ID).ToList();
                sortCustomerIds.RemoveAll(saveSortIds);
                //将需要保存客户的顺序插到最前面
                sortCustomerIds.InsertRange(0, saveSortIds);
            }
            return sortCustomerIds;
        }
        #endregion
    }
}
