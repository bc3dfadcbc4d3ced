/*
 * Maintains per-day transport-mode rows (sku_transport_mode) and ERP material cost rows
 * (sku_material_cost) for the service. SaveSkuTransportMode expands an effective-to-expire range
 * into one row per calendar day, keyed by owner, transport mode and date, and
 * SkuTransportModeImport validates each imported line before sending it through that same save
 * path. Material cost rows move through the status codes "10", "15" and "20": confirming sets
 * "20", and cancelling either resets a row to "10" or deletes it and clears a flag on its source
 * order line. Each write method stages its changes through _repo and then calls
 * _unitofWork.Commit(true) once at the end.
 */
using System;
using SCM.Contract.Configration.DTO;
using SCM.Contract.Configration.IService.Proxy;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Enums;
using Quantum.Applications;
using SCM.WMS7.Service.Helper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit.MaterialCost;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService:BaseService,IYLYNService,IAppService
    {
        /// <summary>
        /// Always returns an empty string. Rows already confirmed ("20") or sent to MDM ("15") go
        /// back to "10". Any other row is deleted, and the order line it came from is flagged "N"
        /// again.
        /// </summary>
        public string CancleSkuMaterialCost(List<string> Ids)
        {
            var err = "";
            var loginUser = UserContext.GetLoginUser();
            // Ids not present in sku_material_cost are skipped without error.
            foreach (sku_material_cost item in _repo.GetByQuery<sku_material_cost>(a => Ids.Contains(a.ID)))
            {
                if (item.COST_STATUS== "20" || item.COST_STATUS=="15")//已确认或已传MDM
                {
                    item.COST_STATUS = "10";
                    _repo.Update(item);
                }
                else
                {
                    // ORDRE_TYPE_SYS picks the source table. The receipt, shipping and adjustment
                    // lines are matched on WMS_ORDER_ID plus WMS_LINE_ID.
                    if (item.ORDRE_TYPE_SYS == "ReceiptType")
                    {
                        var sd = _repo.GetByQuery<receipt_detail_udf>(a => a.RECEIPT_ID == item.WMS_ORDER_ID && a.LINE_ID == item.WMS_LINE_ID).FirstOrDefault();
                        if (sd != null)
                        {
                            sd.RD_UDF12 = "N";
                            _repo.Update(sd);
                        }
                    }

                    // Unlike the receipt branch, this branch and the adjustment branch below have
                    // no null check before the update.
                    if (item.ORDRE_TYPE_SYS == "ShippingOrderType")
                    {
                        var sd = _repo.GetByQuery<shipping_detail_udf>(a => a.SHIPPING_ORDER_ID == item.WMS_ORDER_ID && a.LINE_ID == item.WMS_LINE_ID).FirstOrDefault();
                        sd.SOD_UDF12 = "N";
                        _repo.Update(sd);
                    }

                    if (item.ORDRE_TYPE_SYS == "Adj")
                    {
                        var sd = _repo.GetByQuery<inv_adj_detail>(a => a.ADJ_ID == item.WMS_ORDER_ID && a.LINE_ID == item.WMS_LINE_ID).FirstOrDefault();
                        sd.ADJ_DETAIL_UDF9 = "N";
                        _repo.Update(sd);
                    }

                    // The delete is reached for every status other than "20" and "15", whatever
                    // the order type. A type matching none of the three branches is deleted
                    // without touching any order line.
                    _repo.Delete(item);//未确认直接删除
                }
            }
            // A single commit covers every reset, flag change and delete in the loop.
            _unitofWork.Commit(true);
            return err;
        }

        /// <summary>
        /// 获取系统
        /// </summary>
        /// <returns></returns>
        public List<string> GetSYSType()
        {
            // Each entry has the form "type|code|Chinese description". Only active codes are
            // included, with shipping order types listed before receipt types.
            List<string> list = new List<string>();
            foreach (var item in _repo.GetByQuery<sys_code_detail>(a => a.SYS_CODE_TYPE == "ShippingOrderType" && a.IS_ACTIVE == "Y"))
                list.Add(item.SYS_CODE_TYPE + "|" + item.SYS_CODE + "|" + item.SYS_CODE_DESCR_CH);
            foreach (var item in _repo.GetByQuery<sys_code_detail>(a => a.SYS_CODE_TYPE == "ReceiptType" && a.IS_ACTIVE == "Y"))
                list.Add(item.SYS_CODE_TYPE + "|" + item.SYS_CODE + "|" + item.SYS_CODE_DESCR_CH);

            // The "Adj" entry is appended by hand because adjustments have no row here. It matches
            // the "Adj" value CancleSkuMaterialCost checks in ORDRE_TYPE_SYS.
            list.Add("Adj|Adj|杂项");

            return list;

        }
        #region 单品装载非称量物料
        /// <summary>
        /// 获取单品装载非称量物料集合
        /// </summary>
        /// <param name="queryparameters">查询参数</param>
        /// <returns>单品装载非称量物料集合</returns>
        public List<SCM.WMS7.DTO.Query.SkuTransportModeQueryDTO> GetSkuTransportModeList(SearchParameters queryparameters)
        {
            // The page, filter and sort all come from queryparameters.
            // GetSkuTransportModeListCount supplies the matching total.
            var studentList = _repo.GetByPage<sku_transport_mode>(queryparameters);
            var result = studentList.ToList();
            return result.Map<List<SCM.WMS7.DTO.Query.SkuTransportModeQueryDTO>>();
        }

        /// <summary>
        /// 查询页数统计
        /// </summary>
        /// <param name="searchParameter"></param>
        /// <returns></returns>
        public SearchParameters GetSkuTransportModeListCount(SearchParameters searchParameter)
        {
            // This resolves its own repository from the Unity container rather than using _repo.
            var wmsRepository = UnityTool.GetUnityContainer().Resolve<CrudRepository<sku_transport_mode>>();
            // The ID == ID predicate matches every row, so filtering is left to
            // searchParameter.QueryModel.
            var studentList = wmsRepository.GetQueryableByQuery(p => p.ID == p.ID);
            int totalCount = 0;
            // The skip count is (CurrentPage - 1) * PageSize. For example, page 3 with size 20
            // skips 40 rows. Only the out totalCount is used afterwards.
            var result = Pagination<sku_transport_mode>.PageList(studentList.Where(searchParameter.QueryModel).AsQueryable(), (searchParameter.PageInfo.CurrentPage - 1) * searchParameter.PageInfo.PageSize, searchParameter.PageInfo.PageSize, searchParameter.PageInfo.SortField,
                  searchParameter.PageInfo.SortDirection, out totalCount).ToList();
            // The total is written back into the caller's parameters object, and that same object
            // is returned.
            searchParameter.PageInfo.TotalCount = totalCount;
            return searchParameter;
        }

        /// <summary>
        /// 单品装载非称量物料编辑
        /// </summary>
        /// <param name="id">单品装载非称量物料主键</param>
        /// <returns>单品装载非称量物料编辑DTO</returns>
        public SkuTransportModeEditDTO GetSkuTransportModeEditDTO(string id)
        {
            // Mapping is applied to the first row with this ID, or to null when the ID does not
            // exist.
            return _repo.GetByQuery<sku_transport_mode>(a => a.ID == id).FirstOrDefault().Map<SkuTransportModeEditDTO>();
        }

        /// <summary>
        /// 删除多个单品装载非称量物料
        /// </summary>
        /// <param name="Ids"></param>
        /// <returns></returns>
        public string DeleteSkuTransportMode(List<string> Ids)
        {
            // BatchDelete removes every row whose ID is in Ids. Ids with no row are ignored, and
            // the commit below applies the deletion.
            var wmsRepository = _unity.Resolve<CrudRepository<sku_transport_mode>>();
            wmsRepository.BatchDelete(c => Ids.Contains(c.ID));
            _unitofWork.Commit(true);   //通过工作单元的方式提交.
            return "";
        }

        /// <summary>
        /// 激活多个单品装载非称量物料
        /// </summary>
        /// <param name="Ids"></param>
        /// <param name="IsActive"></param>
        /// <returns></returns>
        public string ActiveSkuTransportMode(List<string> Ids, string IsActive)
        {
            // Rows already holding the target IS_ACTIVE are filtered out, so only rows that
            // actually change are updated.
            foreach (sku_transport_mode obj in _repo.GetByQuery<sku_transport_mode>(a => Ids.Contains(a.ID) && a.IS_ACTIVE != IsActive))
            {
                obj.IS_ACTIVE = IsActive;
                _repo.Update(obj);
            }
            _unitofWork.Commit(true);
            return "";
        }

        /// <summary>
        /// 单品装载非称量物料编辑保存
        /// </summary>
        /// <param name="data">单品装载非称量物料数据</param>
        /// <returns>保存结果</returns>
        public string SaveSkuTransportMode(SkuTransportModeEditDTO data)
        {
            // The login user's UserName is used for the CREATED_BY and UPDATED_BY stamps.
            DTO_LOGIN_USER_INFO login_userinfo = UserContext.GetLoginUser();
            //获取用户选择时间段的所有日期(用于删除和新增)
            List<string> dateList = new List<string>();
            DateTime beginDate = Convert.ToDateTime(data.EFFECTIVE_DATE); DateTime endDate = Convert.ToDateTime(data.EXPIRE_DATE);
            // Days counts whole days. If the end is two days after the start, diffDays is 2, and
            // the inclusive loop yields three date strings. If the end is before the start,
            // diffDays is negative and no dates are produced.
            int diffDays = endDate.Subtract(beginDate).Days;
            for (int i = 0; i <= diffDays; i++)
            {
                DateTime date = beginDate.AddDays(i);
                dateList.Add(date.ToString("yyyy-MM-dd"));
            }

            // One query loads the existing rows for the owner and transport mode that fall on any
            // date in the range. These rows decide, per date, whether to update or insert.
            var datas = _repo.GetByQuery<sku_transport_mode>(a => dateList.Contains(a.YEAR_MONTH_DAY) && a.OWNER_ID == data.OWNER_ID && a.TRANSPORT_MODE_ID == data.TRANSPORT_MODE_ID);

            foreach (var dataItem in dateList)
            {
                // When several rows share a date, only the first is updated.
                var sy = datas.Where(a => a.YEAR_MONTH_DAY == dataItem).FirstOrDefault();
                if (sy != null)
                {
                    var dataSourceId = sy.ID; //获取数据库原数据主键ID
                    // The DTO is mapped onto the loaded entity. The ID is then reassigned from the
                    // value read beforehand, so the row keeps its stored key whatever the mapping
                    // wrote.
                    var mySkuTransportMode = data.Map(sy);
                    mySkuTransportMode.UPDATED_DATE = DateTime.Now;
                    mySkuTransportMode.ID = dataSourceId;
                    mySkuTransportMode.UPDATED_BY = login_userinfo.UserName;
                    _repo.Update(mySkuTransportMode);
                }
                else
                {
                    // New rows get a fresh GUID key. YEAR_MONTH_DAY, YEAR, MONTH and DAY are all
                    // derived from the "yyyy-MM-dd" string of that day.
                    var entity = data.Map<sku_transport_mode>();
                    entity.ID = System.Guid.NewGuid().ToString();  //生成主键ID
                    entity.YEAR_MONTH_DAY = dataItem; //年月日
                    entity.YEAR = Convert.ToDateTime(dataItem).ToString("yyyy");//年
                    entity.MONTH = Convert.ToDateTime(dataItem).ToString("MM");//月
                    entity.DAY = Convert.ToDateTime(dataItem).ToString("dd");//日
                    //更新日期
                    entity.UPDATED_DATE = DateTime.Now;
                    entity.UPDATED_BY = login_userinfo.UserName;
                    entity.CREATED_BY = login_userinfo.UserName;
                    entity.CREATED_DATE = DateTime.Now;
                    _repo.Insert(entity);
                }
            }
            // One commit covers every update and insert for the range. An empty range still
            // reaches this commit with nothing staged.
            _unitofWork.Commit(true);   //通过工作单元的方式提交.  
            return "";
        }

        /// <summary>
        /// 导入
        /// </summary>
        /// <param name="paramObjs">原始数据</param>   
        /// <returns></returns>
        public List<Object> SkuTransportModeImport(string paramOperation, List<SkuTransportModeImportDto> paramObjs)
        {

            List<Object> errInfos = new List<object>();
            // Each valid line is saved and committed on its own through SaveSkuTransportMode.
            // Lines saved earlier therefore stay saved even when later lines fail validation.
            foreach (var paramObj in paramObjs)
            {
                // Each rejected line is added to the error list as a two-item list holding the
                // line and a translated message. Processing then continues with the next line.
                if (String.IsNullOrWhiteSpace(paramObj.OWNER_ID) || String.IsNullOrWhiteSpace(paramObj.TRANSPORT_MODE_ID) ||
                    String.IsNullOrWhiteSpace(paramObj.EFFECTIVE_DATE.ToString()) || String.IsNullOrWhiteSpace(paramObj.EXPIRE_DATE.ToString()) ||
                    String.IsNullOrWhiteSpace(paramObj.SHIPPING_LPN.ToString()) || String.IsNullOrWhiteSpace(paramObj.SHIPPING_TON.ToString()) ||
                    String.IsNullOrWhiteSpace(paramObj.VOLUME.ToString())
                )
                {
                    errInfos.Add(new List<object> { paramObj, "必填项不能为空!".R() });
                    continue;
                }
                else if (paramObj.EFFECTIVE_DATE > paramObj.EXPIRE_DATE)
                {
                    errInfos.Add(new List<object> { paramObj, "失效日期不能小于生效日期!".R() });
                    continue;
                }
                else
                {
                    SearchParameters parameters1 = new SearchParameters();
                    parameters1.QueryModel.Items.Add(new ConditionItem { Field = "TransportModeID", Method = QueryMethod.Equal, Value = paramObj.TRANSPORT_MODE_ID });
                    // The transport mode must exist according to the base-info proxy queried by
                    // TransportModeID. Otherwise the line is rejected.
                    if (!BaseInfoServiceProxy.GetInstance().GetQueryTransportModeModeList(ref parameters1).Any())
                    {
                        errInfos.Add(new List<object> { paramObj, "运输方式在系统中不存在".R() });
                        continue;
                    }
                    // Imported lines are always saved as active, whatever they carried.
                    var paramNew = paramObj.Map<SkuTransportModeEditDTO>();
                    paramNew.IS_ACTIVE = "Y";
                    SaveSkuTransportMode(paramNew);
                }
            }
            // The list is empty when every line was saved.
            return errInfos;
        }
        #endregion

        #region ERP物料成本数据
        /// <summary>
        /// Always returns an empty string.
        /// </summary>
        public string ConfirmAllSkuMaterialCost()
        {
            var err = "";
            var warehouse = _unity.Resolve<WHConfigQueryDTO>();
            var loginUser = UserContext.GetLoginUser();
            // The warehouse comes from the WHConfigQueryDTO resolved from the container. Every row
            // in that warehouse not yet "20" becomes "20" with the confirm time and user stamped,
            // including rows in "15".
            foreach (sku_material_cost item in _repo.GetByQuery<sku_material_cost>(a => a.WH_ID == warehouse.WH_ID && a.COST_STATUS != "20"))
            {
                item.COST_STATUS = "20";
                item.CONFIRM_DATE = DateTime.Now;
                item.CONFIRM_BY = loginUser.UserName;
                _repo.Update(item);
            }
            _unitofWork.Commit(true);
            return err;
        } 
        #endregion
    }
}
