/*
 * Maintains cost master data for the warehouse: day-by-day SKU material rates and transport-mode
 * rates per owner, plus the confirm and cancel workflow for material cost rows. The constructor
 * pulls every collaborator from the work context once. Each query and write then goes through
 * `_repo`, and each writing method ends with a single `_unitofWork.Commit(true)`. Both save
 * methods expand an effective-to-expiry range into one row per calendar day and upsert each day.
 * Both imports validate row by row, save the valid rows through those save methods, and return the
 * rejected rows. Cost rows move between statuses "10", "15" and "20".
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Dapper;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.Contract.ConvertValue;
using System.Data.Common;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Exceptions;
using SCM.WMS7.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.BaseClass.Web;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.WMS7.Common;
using SCM.WMS7.Common.Doc;
using SCM.WMS7.Common.Doc.Steps;
using SCM.WMS7.Model.Auxiliary;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.SortProcessor;
using SCM.WMS7.Service.Common.Initialize;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.ConfigManage;
using SCM.WMS7.Service.Stock;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WmsDocument;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.Common.Processor;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using SCM.Contract.Cloud.IService;
using SCM.WMS7.Service.Systemmanage;
using SCM.WMS7.Service.BlindFlow;
using System.Transactions;
using SCM.WMS7.Common.Doc.Constant;
using SCM.Contract.TMS7;
using SCM.Contract.Configration.IService.Proxy;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {

        #region 字段和属性


        /// <summary>
        /// Work context that resolves every dependency in the constructor. `DeleteSkuTransportMode`
        /// and `ConfirmAllSkuMaterialCost` also resolve from it again on each call.
        /// </summary>
        private IWmsWorkContext _unity { get; set; }
        /// <summary>
        /// Generic repository used for nearly all reads and writes below. Updates, inserts and
        /// deletes made through it are persisted by the `Commit(true)` on `_unitofWork` at the end
        /// of each writing method.
        /// </summary>
        private CrudRepositoryBase _repo { get; set; }

        private UnitOfWork<scmwmsContext> _unitofWork { get; set; }

        /// <summary>
        /// Exposes the same unit of work instance the methods below commit through.
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork { get { return _unitofWork; } }

        #region 属性和字段

        private sku_rule _skuRule { get; set; }

        private DTO_LOGIN_USER_INFO _user { get; set; }

        /// <summary>
        /// Lazily caches the login user on first read. The methods below call
        /// `UserContext.GetLoginUser()` directly instead of this property.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // Because of this null check, the user is fetched at most once per service
                // instance, and later reads return the cached object.
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        private List<sku_rule> _skuRules { get; set; }

        /// <summary>
        /// 货品ID
        /// </summary>
        private string _skuId { get; set; }

        /// <summary>
        /// 货主ID
        /// </summary>
        private string _ownerId { get; set; }

        private string _orderId { get; set; }

        /// <summary>
        /// 当前货位ID
        /// </summary>
        private string _loc { get; set; }
        /// <summary>
        /// 箱号
        /// </summary>
        private string _caseId { get; set; }

        /// <summary>
        /// 托盘号
        /// </summary>
        private string _lpnId { get; set; }
        private shipping_order _order { get; set; }

        private List<lpn_detail> _lpns { get; set; }
        private bool _isNextLoc { get; set; }
        private List<vinventory> _vinventoies { get; set; }

        private v_shipping_detail_list _detail { get; set; }

        private List<shipping_stockup_detail> _stockupDetails { get; set; }

        private NextNumGenService _nextNumberGenService { get; set; }
        private WHConfigQueryDTO _whModel { get; set; }
        private BaseInfoService _baseInfoService { get; set; }

        private Dictionary<shipping_stockup_detail, decimal> _stockupDetailProcess { get; set; }

        private List<int> _queryStatus { get; set; }

        private InboundFunction _inboundFunction { get; set; }
        private CacheLocInfo _cacheLocInfo { get; set; }

        private AllocationProcessor _allocationProc { get; set; }

        private PickProcessor _pickProc { get; set; }
        private vinventory _inv { get; set; }


        private InvInfoService _invInfoService { get; set; }
        private StockupProcessor _stockupProc { get; set; }
        #endregion
        #endregion
        #region 字段和属性

        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap { get; set; }

        /// <summary>
        /// Exposes the wrapper resolved in the constructor; nothing below uses it.
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                return unitOfWorkWrap;
            }
        }


        /// <summary>
        /// 入库函数依赖类
        /// </summary>
        private ReceiptService _serviceReceipt;

        /// <summary>
        /// 基础信息
        /// </summary>
        private InboundInfoService _inboundservice { get; set; }

        private SkuPackService _skuPackService { get; set; }

        private InboundCommonMethod _incommonmethod { get; set; }

        private OutboundInfoService _outboundInfoService { get; set; }

        private OutboundCommonMethod _outboundCommonMethod { get; set; }

        #endregion

        /// <summary>
        /// Takes the work context and the services the fields above hold from it (nothing set them).
        /// </summary>
        public DALBEDEXService(IWmsWorkContext unity)
        {
            // Each dependency is resolved once here and kept for the lifetime of the instance.
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            // Current warehouse configuration. `ConfirmAllSkuMaterialCost` resolves its own copy
            // rather than reading this field.
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _baseInfoService = unity.Resolve<BaseInfoService>();
            _inboundFunction = unity.Resolve<InboundFunction>();
            _cacheLocInfo = unity.Resolve<CacheLocInfo>();
            _allocationProc = unity.Resolve<AllocationProcessor>();
            _pickProc = unity.Resolve<PickProcessor>();
            _stockupProc = unity.Resolve<StockupProcessor>();
            _invInfoService = unity.Resolve<InvInfoService>();
            _serviceReceipt = unity.Resolve<ReceiptService>();
            _inboundservice = unity.Resolve<InboundInfoService>();
            _skuPackService = unity.Resolve<SkuPackService>();
            _incommonmethod = unity.Resolve<InboundCommonMethod>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
            _outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            // Fills the carrier interface field declared further down in the class.
            threeCarrierInterfaceService = unity.Resolve<ThreeCarrierInterface.ThreeCarrierInterfaceService>();
        }

        #region 应付成本
        public List<SkuMaterialQueryDTO> GetSkuMaterialList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters)
        {
            // Runs the caller's paged search with an empty sort string, materializes that page and
            // maps each `sku_material` entity to a query DTO.
            return (this._repo.GetByPage<sku_material>(queryparameters, "", false)).ToList().Map<List<sku_material>, List<SkuMaterialQueryDTO>>();
        }

        public SkuMaterialEditDTO GetSkuMaterialEditDTO(string id)
        {
            // Finds the row whose ID equals `id` and maps the first match to the edit DTO.
            return this._repo.GetByQuery<sku_material>(a => a.ID == id, true, false).FirstOrDefault().Map<sku_material, SkuMaterialEditDTO>();
        }

        public string ActiveSkuMaterial(List<string> Ids, string IsActive)
        {
            // Rows already at the target `IsActive` value are filtered out, so only rows that
            // actually change are updated. IDs that match nothing are ignored.
            var skuMaterialList = this._repo.GetByQuery<sku_material>(a => Ids.Contains(a.ID) && a.IS_ACTIVE != IsActive, true, false);
            foreach (var skuMaterial in skuMaterialList)
            {
                skuMaterial.IS_ACTIVE = IsActive;
                this._repo.Update<sku_material>(skuMaterial);
            }
            // Commit still runs when nothing matched. The empty string is returned in every case
            // and signals success to the caller.
            this._unitofWork.Commit(true);
            return "";
        }

        public string SaveSkuMaterial(SkuMaterialEditDTO data)
        {
            var loginUser = UserContext.GetLoginUser();
            List<string> dateList = new List<string>();
            // The range is inclusive at both ends. For example, an expiry three days after the
            // effective date gives `days` = 3, so `i` runs 0..3 and four day keys are built.
            DateTime startDate = Convert.ToDateTime(data.EFFECTIVE_DATE);
            DateTime endDate = Convert.ToDateTime(data.EXPIRE_DATE);
            // `.Days` truncates partial days, so the time of day matters. A start at 12:00 and an
            // end at 08:00 the next day is 0.83 days, which becomes 0, so only the start day gets
            // a row. An expiry before the effective date makes `days` negative, and no rows are
            // written.
            int days = endDate.Subtract(startDate).Days;
            for (int i = 0; i <= days; i++)
            {
                DateTime date = startDate.AddDays(i);
                // Keys use the yyyy-MM-dd format, which must match the stored `YEAR_MONTH_DAY`
                // values for existing days to be found and updated rather than duplicated.
                dateList.Add(date.ToString("yyyy-MM-dd"));
            }

            // One query loads every existing row for this owner and SKU in the range. The loop
            // then matches each day in memory, so each day ends up either updated or inserted,
            // never both.
            var list = this._repo.GetByQuery<sku_material>(a => dateList.Contains(a.YEAR_MONTH_DAY) && a.OWNER_ID == data.OWNER_ID && a.SKU_ID == data.SKU_ID, true, false).ToList();
            foreach (var dataItem in dateList)
            {
                var dataModel = list.Where(a => a.YEAR_MONTH_DAY == dataItem).FirstOrDefault();
                if (dataModel != null)
                {
                    var id = dataModel.ID;
                    // Mapping onto the existing entity copies the DTO's fields over it. The ID is
                    // read before and written back after, so the mapping cannot change which row
                    // is updated.
                    sku_material skuMaterial = data.Map<SkuMaterialEditDTO, sku_material>(dataModel);
                    skuMaterial.UPDATED_DATE = DateTime.Now;
                    skuMaterial.ID = id;
                    skuMaterial.UPDATED_BY = loginUser.UserName;
                    this._repo.Update<sku_material>(skuMaterial);
                }
                else
                {
                    // A missing day gets a new GUID row. `YEAR`, `MONTH` and `DAY` are split from
                    // the key; for example, the fifth day of the third month yields `MONTH` "03"
                    // and `DAY` "05".
                    sku_material skuMaterial = data.Map<SkuMaterialEditDTO, sku_material>();
                    skuMaterial.ID = System.Guid.NewGuid().ToString();
                    skuMaterial.YEAR_MONTH_DAY = dataItem;
                    skuMaterial.YEAR = Convert.ToDateTime(dataItem).ToString("yyyy");
                    skuMaterial.MONTH = Convert.ToDateTime(dataItem).ToString("MM");
                    skuMaterial.DAY = Convert.ToDateTime(dataItem).ToString("dd");
                    skuMaterial.UPDATED_DATE = DateTime.Now;
                    skuMaterial.UPDATED_BY = loginUser.UserName;
                    skuMaterial.CREATED_BY = loginUser.UserName;
                    skuMaterial.CREATED_DATE = DateTime.Now;
                    this._repo.Insert<sku_material>(skuMaterial);
                }
            }
            // A single commit covers the whole range, so all the day rows for one save are
            // persisted together.
            this._unitofWork.Commit(true);
            return "";
        }

        public List<object> SkuMaterialImport(string paramOperation, List<SkuMaterialImportDto> paramObjs)
        {
            // Collects one `[row, message]` pair per rejected row. An empty result means every row
            // was saved.
            var list = new List<object>();
            foreach (SkuMaterialImportDto editDto in paramObjs)
            {
                // `ToString()` turns a value into text so a single blank check can cover every
                // required field. If these fields are nullable, a missing value prints as an empty
                // string and is rejected here.
                if (string.IsNullOrWhiteSpace(editDto.OWNER_ID) || string.IsNullOrWhiteSpace(editDto.SKU_ID) || string.IsNullOrWhiteSpace(editDto.EFFECTIVE_DATE.ToString()) || string.IsNullOrWhiteSpace(editDto.EXPIRE_DATE.ToString()) || string.IsNullOrWhiteSpace(editDto.RECEIPT_LPN.ToString()) || string.IsNullOrWhiteSpace(editDto.RECEIPT_TON.ToString()) || string.IsNullOrWhiteSpace(editDto.SHIPPING_LPN.ToString()) || string.IsNullOrWhiteSpace(editDto.SHIPPING_TON.ToString()) || string.IsNullOrWhiteSpace(editDto.ADJUST_LPN_IN.ToString()) || string.IsNullOrWhiteSpace(editDto.ADJUST_LPN_OUT.ToString()) || string.IsNullOrWhiteSpace(editDto.ADJUST_TON_IN.ToString()) || string.IsNullOrWhiteSpace(editDto.ADJUST_TON_OUT.ToString()) || string.IsNullOrWhiteSpace(editDto.VOLUME.ToString()))
                {
                    list.Add(new List<object>() { editDto, C.R("必填项不能为空!") });
                    continue;
                }
                if (editDto.EFFECTIVE_DATE > editDto.EXPIRE_DATE)
                {
                    list.Add(new List<object>() { editDto, C.R("失效日期不能小于生效日期!") });
                    continue;
                }
                // The SKU is looked up by `SKU_ID` alone, without regard to owner. A match also
                // supplies the display name below.
                var skuCheck = _repo.GetByQuery<sku>(d => d.SKU_ID == editDto.SKU_ID, true, false).FirstOrDefault();

                if (skuCheck == null)
                {
                    list.Add(new List<object>() { editDto, C.R("货品代码在系统中不存在") });
                    continue;
                }

                SkuMaterialEditDTO skuMaterialEditDTO = editDto.Map<SkuMaterialImportDto, SkuMaterialEditDTO>();
                skuMaterialEditDTO.SKU_NAME = skuCheck.SKU_NAME;
                skuMaterialEditDTO.IS_ACTIVE = "Y";
                // Each accepted row is saved and committed on its own, so rows saved earlier stay
                // saved even if a later row is rejected or throws.
                SaveSkuMaterial(skuMaterialEditDTO);
            }
            return list;
        }
        #endregion
        #region 物料成本
        public List<SkuMaterialCostQueryDTO> GetSkuMaterialCostList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters)
        {
            // Same paged-search-then-map pattern as `GetSkuMaterialList`, applied to material cost
            // rows.
            return (this._repo.GetByPage<sku_material_cost>(queryparameters, "", false)).ToList().Map<List<sku_material_cost>, List<SkuMaterialCostQueryDTO>>();
        }

        public SkuMaterialCostEditDTO GetSkuMaterialCostEditDTO(string id)
        {
            // Single-row lookup by ID, mapped to the material cost edit DTO.
            return this._repo.GetByQuery<sku_material_cost>(a => a.ID == id, true, false).FirstOrDefault().Map<sku_material_cost, SkuMaterialCostEditDTO>();
        }

        public string ConfirmSkuMaterialCost(List<string> Ids, string costStatus)
        {
            var loginUser = UserContext.GetLoginUser();
            // Enforces step order. Target "15" accepts only rows currently in "10"; any other
            // target accepts only rows in "15". For example, target "20" with three selected rows
            // in "15" sets all three to "20" and reports a count of 3.
            var selectStatus = costStatus == "15" ? "10" : "15";
            var successStr = costStatus == "15" ? "开放" : "审核";
            var sussessStr2 = costStatus == "15" ? "审核" : "确认";
            var list = this._repo.GetByQuery<sku_material_cost>(a => Ids.Contains(a.ID) && a.COST_STATUS == selectStatus, true, false);
            // If none of the given IDs is in the required prior status, nothing is written, and
            // the message names the status the user should select.
            if (!list.Any())
            {
                return "请选择" + successStr + "状态的数据";
            }
            foreach (var data in list)
            {
                data.COST_STATUS = costStatus;
                data.CONFIRM_DATE = DateTime.Now;
                data.CONFIRM_BY = loginUser.UserName;
                this._repo.Update<sku_material_cost>(data);
            }
            this._unitofWork.Commit(true);
            // On success, the message contains the action word and the number of rows that were
            // changed.
            return sussessStr2 + "成功" + list.Count().ToString() + "条数据";
        }
        #endregion
        #region 系统管理 -> 杂项代码 -> 03单证类型（作业模板） -> 是否代提货
        public List<string> GetSYSType()
        {
            List<string> dataList = new List<string>();
            // Builds entries as TYPE|CODE|description from active shipping order types first, then
            // active receipt types.
            var codeInfoList = this._repo.GetByQuery<sys_code_detail>(a => a.SYS_CODE_TYPE == "ShippingOrderType" && a.IS_ACTIVE == "Y", true, false).ToList();
            foreach (var itemInfo in codeInfoList)
            {
                dataList.Add(itemInfo.SYS_CODE_TYPE + "|" + itemInfo.SYS_CODE + "|" + itemInfo.SYS_CODE_DESCR_CH);
            }
            var codeReceiptInfoList = this._repo.GetByQuery<sys_code_detail>(a => a.SYS_CODE_TYPE == "ReceiptType" && a.IS_ACTIVE == "Y", true, false).ToList();
            foreach (var itemInfo in codeReceiptInfoList)
            {
                dataList.Add(itemInfo.SYS_CODE_TYPE + "|" + itemInfo.SYS_CODE + "|" + itemInfo.SYS_CODE_DESCR_CH);
            }
            // The fixed "Adj" entry pairs with the three `ORDRE_TYPE_SYS` values that
            // `CancleSkuMaterialCost` recognises: `ShippingOrderType`, `ReceiptType` and `Adj`.
            dataList.Add("Adj|Adj|杂项");
            return dataList;
        }
        #endregion
        #region 运费成本
        /// <summary>
        /// 获取列表
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<SkuTransportModeQueryDTO> GetSkuTransportModeList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters)
        {
            // Paged search over transport-mode cost rows, mapped to query DTOs.
            return (this._repo.GetByPage<sku_transport_mode>(queryparameters, "", false)).ToList().Map<List<sku_transport_mode>, List<SkuTransportModeQueryDTO>>();
        }

        /// <summary>
        /// 获取编辑详情
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public SkuTransportModeEditDTO GetSkuTransportModeEditDTO(string id)
        {
            // Single-row lookup by ID, mapped to the transport-mode edit DTO.
            return this._repo.GetByQuery<sku_transport_mode>(a => a.ID == id, true, false).FirstOrDefault().Map<sku_transport_mode, SkuTransportModeEditDTO>();
        }

        /// <summary>
        /// 启用/停用
        /// </summary>
        /// <param name="Ids"></param>
        /// <param name="IsActive"></param>
        /// <returns></returns>
        public string ActiveSkuTransportMode(List<string> Ids, string IsActive)
        {
            // Only rows whose `IS_ACTIVE` differs from the requested value are touched; the empty
            // string is returned after the commit.
            var skuTransportModeList = this._repo.GetByQuery<sku_transport_mode>(a => Ids.Contains(a.ID) && a.IS_ACTIVE != IsActive, true, false);
            foreach (var skuMaterial in skuTransportModeList)
            {
                skuMaterial.IS_ACTIVE = IsActive;
                this._repo.Update<sku_transport_mode>(skuMaterial);
            }
            this._unitofWork.Commit(true);
            return "";
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string SaveSkuTransportMode(SkuTransportModeEditDTO data)
        {
            // Uses the same inclusive day-by-day upsert as `SaveSkuMaterial`, with identical
            // truncation and negative-range behaviour.
            var loginUser = UserContext.GetLoginUser();
            List<string> dateList = new List<string>();
            DateTime startDate = Convert.ToDateTime(data.EFFECTIVE_DATE);
            DateTime endDate = Convert.ToDateTime(data.EXPIRE_DATE);
            int days = endDate.Subtract(startDate).Days;
            for (int i = 0; i <= days; i++)
            {
                DateTime date = startDate.AddDays(i);
                dateList.Add(date.ToString("yyyy-MM-dd"));
            }

            // Existing rows are keyed by owner, `TRANSPORT_MODE_ID` and day here, rather than by
            // SKU.
            var list = this._repo.GetByQuery<sku_transport_mode>(a => dateList.Contains(a.YEAR_MONTH_DAY) && a.OWNER_ID == data.OWNER_ID && a.TRANSPORT_MODE_ID == data.TRANSPORT_MODE_ID, true, false).ToList();
            foreach (var dataItem in dateList)
            {
                var dataModel = list.Where(a => a.YEAR_MONTH_DAY == dataItem).FirstOrDefault();
                if (dataModel != null)
                {
                    var id = dataModel.ID;
                    // The existing row's ID is preserved across the mapping, as in
                    // `SaveSkuMaterial`.
                    sku_transport_mode skuTransportMode = data.Map<SkuTransportModeEditDTO, sku_transport_mode>(dataModel);
                    skuTransportMode.UPDATED_DATE = DateTime.Now;
                    skuTransportMode.ID = id;
                    skuTransportMode.UPDATED_BY = loginUser.UserName;
                    this._repo.Update<sku_transport_mode>(skuTransportMode);
                }
                else
                {
                    sku_transport_mode skuTransportMode = data.Map<SkuTransportModeEditDTO, sku_transport_mode>();
                    skuTransportMode.ID = System.Guid.NewGuid().ToString();
                    skuTransportMode.YEAR_MONTH_DAY = dataItem;
                    skuTransportMode.YEAR = Convert.ToDateTime(dataItem).ToString("yyyy");
                    skuTransportMode.MONTH = Convert.ToDateTime(dataItem).ToString("MM");
                    skuTransportMode.DAY = Convert.ToDateTime(dataItem).ToString("dd");
                    skuTransportMode.UPDATED_DATE = DateTime.Now;
                    skuTransportMode.UPDATED_BY = loginUser.UserName;
                    skuTransportMode.CREATED_BY = loginUser.UserName;
                    skuTransportMode.CREATED_DATE = DateTime.Now;
                    this._repo.Insert<sku_transport_mode>(skuTransportMode);
                }
            }
            // One commit persists every day row written for this range.
            this._unitofWork.Commit(true);
            return "";
        }
        #endregion
        #region 第三方承运商接口

        /// <summary>
        /// Set in the constructor from the work context.
        /// </summary>
        private ThreeCarrierInterface.ThreeCarrierInterfaceService threeCarrierInterfaceService;
        #endregion


        /// <summary>
        /// 删除多个单品装载非称量物料
        /// </summary>
        /// <param name="Ids"></param>
        /// <returns></returns>
        public string DeleteSkuTransportMode(List<string> Ids)
        {
            // A typed repository is resolved per call, and every row whose ID is in `Ids` is
            // removed in one batch call before the commit.
            var wmsRepository = _unity.Resolve<CrudRepository<sku_transport_mode>>();
            wmsRepository.BatchDelete(c => Ids.Contains(c.ID));
            _unitofWork.Commit(true);   //通过工作单元的方式提交.
            return "";
        }

        public string ConfirmAllSkuMaterialCost()
        {
            var err = "";
            var warehouse = _unity.Resolve<WHConfigQueryDTO>();
            var loginUser = UserContext.GetLoginUser();
            // Confirms every cost row of the current warehouse not yet in "20", whether it is in
            // "10" or "15". This skips the step order that `ConfirmSkuMaterialCost` enforces.
            foreach (sku_material_cost item in _repo.GetByQuery<sku_material_cost>(a => a.WH_ID == warehouse.WH_ID && a.COST_STATUS != "20"))
            {
                item.COST_STATUS = "20";
                item.CONFIRM_DATE = DateTime.Now;
                item.CONFIRM_BY = loginUser.UserName;
                _repo.Update(item);
            }
            _unitofWork.Commit(true);
            // `err` is never assigned, so the return value is the empty string.
            return err;
        } 

        /// <summary>
        /// 导入
        /// </summary>
        /// <param name="paramObjs">原始数据</param>   
        /// <returns></returns>
        public List<Object> SkuTransportModeImport(string paramOperation, List<SkuTransportModeImportDto> paramObjs)
        {

            // Same error-pair format as `SkuMaterialImport`: each entry is a `[row, message]` pair
            // for a rejected row.
            List<Object> errInfos = new List<object>();
            foreach (var paramObj in paramObjs)
            {
                // Required fields are checked as text, so, if these fields are nullable, a missing
                // value is rejected here before any date comparison.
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
                    // Checks that the transport mode exists by running an Equal condition on
                    // `TransportModeID` through the base-info proxy. Any returned row counts as a
                    // match.
                    SearchParameters parameters1 = new SearchParameters();
                    parameters1.QueryModel.Items.Add(new ConditionItem { Field = "TransportModeID", Method = QueryMethod.Equal, Value = paramObj.TRANSPORT_MODE_ID });
                    if (!BaseInfoServiceProxy.GetInstance().GetQueryTransportModeModeList(ref parameters1).Any())
                    {
                        errInfos.Add(new List<object> { paramObj, "运输方式在系统中不存在".R() });
                        continue;
                    }
                    // Accepted rows are marked active and saved through `SaveSkuTransportMode`,
                    // which commits per row.
                    var paramNew = paramObj.Map<SkuTransportModeEditDTO>();
                    paramNew.IS_ACTIVE = "Y";
                    SaveSkuTransportMode(paramNew);
                }
            }
            return errInfos;
        }

        public string CancleSkuMaterialCost(List<string> Ids)
        {
            var err = "";
            var loginUser = UserContext.GetLoginUser();
            foreach (sku_material_cost item in _repo.GetByQuery<sku_material_cost>(a => Ids.Contains(a.ID)))
            {
                // Cost rows in "20" or "15" are returned to "10" and kept. For example, a "15" row
                // becomes "10" and nothing else is touched.
                if (item.COST_STATUS== "20" || item.COST_STATUS=="15")//已确认或已传MDM
                {
                    item.COST_STATUS = "10";
                    _repo.Update(item);
                }
                else
                {
                    // Rows in any other status are deleted. Before deletion, the source line flag
                    // is reset to "N" on the line identified by `WMS_ORDER_ID` and `WMS_LINE_ID`,
                    // with `ORDRE_TYPE_SYS` choosing the table.
                    if (item.ORDRE_TYPE_SYS == "ReceiptType")
                    {
                        var sd = _repo.GetByQuery<receipt_detail_udf>(a => a.RECEIPT_ID == item.WMS_ORDER_ID && a.LINE_ID == item.WMS_LINE_ID).FirstOrDefault();
                        // When no receipt udf row matches, the flag step is skipped and the cost
                        // row is still deleted.
                        if (sd != null)
                        {
                            sd.RD_UDF12 = "N";
                            _repo.Update(sd);
                        }
                    }

                    if (item.ORDRE_TYPE_SYS == "ShippingOrderType")
                    {
                        // Shipping source lines keep this flag in `SOD_UDF12` on
                        // `shipping_detail_udf`.
                        var sd = _repo.GetByQuery<shipping_detail_udf>(a => a.SHIPPING_ORDER_ID == item.WMS_ORDER_ID && a.LINE_ID == item.WMS_LINE_ID).FirstOrDefault();
                        sd.SOD_UDF12 = "N";
                        _repo.Update(sd);
                    }

                    if (item.ORDRE_TYPE_SYS == "Adj")
                    {
                        // Adjustment source lines keep this flag in `ADJ_DETAIL_UDF9` on
                        // `inv_adj_detail`.
                        var sd = _repo.GetByQuery<inv_adj_detail>(a => a.ADJ_ID == item.WMS_ORDER_ID && a.LINE_ID == item.WMS_LINE_ID).FirstOrDefault();
                        sd.ADJ_DETAIL_UDF9 = "N";
                        _repo.Update(sd);
                    }

                    // Deletion happens after the flag reset, and both are saved by the single
                    // commit below.
                    _repo.Delete(item);//未确认直接删除
                }
            }
            _unitofWork.Commit(true);
            return err;
        }

        /// <summary>
        /// 查询页数统计
        /// </summary>
        /// <param name="searchParameter"></param>
        /// <returns></returns>
        public SearchParameters GetSkuTransportModeListCount(SearchParameters searchParameter)
        {
            // Resolves its repository from `UnityTool`'s container rather than from `_unity`.
            var wmsRepository = UnityTool.GetUnityContainer().Resolve<CrudRepository<sku_transport_mode>>();
            // The `p.ID == p.ID` predicate acts as an all-rows base query, so
            // `searchParameter.QueryModel` supplies the only filter.
            var studentList = wmsRepository.GetQueryableByQuery(p => p.ID == p.ID);
            int totalCount = 0;
            // The skip count is `(CurrentPage - 1) * PageSize`; for example, page 3 with a page
            // size of 20 skips 40 rows. The page rows are discarded, and only the total from the
            // out parameter is kept.
            var result = Pagination<sku_transport_mode>.PageList(studentList.Where(searchParameter.QueryModel).AsQueryable(), (searchParameter.PageInfo.CurrentPage - 1) * searchParameter.PageInfo.PageSize, searchParameter.PageInfo.PageSize, searchParameter.PageInfo.SortField,
                  searchParameter.PageInfo.SortDirection, out totalCount).ToList();
            // Returns the caller's own parameter object with `TotalCount` filled in.
            searchParameter.PageInfo.TotalCount = totalCount;
            return searchParameter;
        }
    }
}
