/*
 * Sets up the warehouse base-information service and routes generic save, delete and import calls
 * by an operation string. The constructor first resolves the warehouse configuration from the work
 * context. Depending on that configuration and the request path, it either returns early or
 * resolves every repository and helper service into fields. Save and Delete then either run the
 * local save and delete methods or pass the work to the inbound, outbound, inventory or billing
 * services. Save turns any returned error rows into a single BusinessException. The small setters
 * store flags, an identity and a query on the instance for other members of the class to read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Transactions;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.ServiceFilter;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.LogManage;
using Quantum.FrameWorkCore.TransactionManage.Filter;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.UtilTools;
using Quantum.FrameWorkCore.WebApiClient;
using Newtonsoft.Json;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log.LogResult;
using SCM.Contract.Message.Message;
using SCM.Contract.WebApi.ErrorResult;
using SCM.Contract.WebApi.Result;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.DataService;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.BaseInfo;
using SCM.Contract.WMS7.IService.Inbound;
using SCM.Contract.WMS7.IService.Inv;
using SCM.Contract.WMS7.IService.Mobile;
using SCM.Contract.WMS7.IService.Outbound;
using SCM.Contract.WMS7.Udf;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.BaseInfo;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Udf;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LocationManage;
using SCM.WMS7.Service.Mobile.MobileDataHandle;
using SCM.WMS7.Service.Mobile.Outbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.TaskPerformance;

namespace SCM.WMS7.Service
{
    /// <summary>
    ///		系统设置-基础信息服务类
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Defaults to true. Save hands this value to the outbound service just before it saves
        /// shipping order details, so the value set at that moment decides how those details are
        /// saved.
        /// </summary>
        private bool _isConvertValue = true;

        /// <summary>
        /// 是否提交数据到数据库
        /// </summary>
        private bool isCommit = true;

        /// <summary>
        /// 设置库存是否管控明细
        /// </summary>
        /// <param name="IsReceiptDetailForInv"></param>
        public void SetReceiptDetailForInv(bool IsReceiptDetailForInv = false)
        {
            // Calling the method with no argument uses the default false, so
            // SetReceiptDetailForInv() clears the flag rather than leaving it unchanged.
            _IsReceiptDetailForInv = IsReceiptDetailForInv;
        }

        /// <summary>
        /// 设置身份标识
        /// </summary>
        /// <param name="identity">The identity.</param>
        public void SetIdentity(string identity)
        {
            // Replaces any earlier identity on every call. The value is stored as given, with no
            // check for null or empty.
            Identity = identity;
        }

        /// <summary>
        /// 设置查询条件
        /// </summary>
        /// <param name="query">The query.</param>
        public void SetQueryModel(QueryModel query)
        {
            // Replaces the stored query with the argument, null included. Nothing is merged with a
            // previously set query.
            Query = query;
        }

        /// <summary>
        /// 	系统设置-基础信息服务类		
        ///</summary>
        /// <param name="_unity"></param>
        public BaseInfoService(IWmsWorkContext _unity)
        {
            // With no context the constructor returns at once, and none of the repository or
            // service fields below are assigned.
            if (_unity == null)
            {
                return;
            }

            // The warehouse configuration is resolved before anything else because its WH_DATABASE
            // value decides whether the remaining fields are filled in.
            _whModel = _unity.Resolve<WHConfigQueryDTO>();
            // The early return below happens only when no warehouse database is configured, an
            // HTTP context exists, and the request path base ends with "WcfApi". If the
            // configuration is missing but there is no HTTP context, or the path is different,
            // execution falls through and every field is still resolved.
            if (_whModel == null || string.IsNullOrWhiteSpace(_whModel.WH_DATABASE))
            {
                if (HelperHttpContext.Current != null)
                {
                    if (HelperHttpContext.Current.Request.PathBase.Value.EndsWith("WcfApi"))
                    {
                        // Brings the session language in line with the logged-in user's LANG. It
                        // writes only when the two differ, so a matching language costs just the
                        // two reads.
                        var loginInfo = UserContext.GetLoginUser();
                        if (loginInfo.LANG != UserContext.GetUserLanguages())
                        {
                            UserContext.SetUserLanguages(loginInfo.LANG);
                        }

                        // On this path unity and all the repository fields stay unassigned, just
                        // as in the null-context case.
                        return;
                    }
                }
            }
            // The context is kept in a field because AutoFillModelData passes it to CommonMethod
            // later.
            unity = _unity;
            // Every resolution below goes through the same context, in the order written. Each
            // field receives whatever the context returns for the requested type.
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _zoneCrud = _unity.Resolve<CrudRepository<zone>>();
            _uomCrud = _unity.Resolve<CrudRepository<uom>>();
            _packCrud = _unity.Resolve<CrudRepository<pack>>();
            _packDetailCrud = _unity.Resolve<CrudRepository<pack_detail>>();
            _sysSettingCrud = _unity.Resolve<CrudRepository<sys_setting>>();
            _ownerCrud = _unity.Resolve<CrudRepository<owner>>();
            _customerCrud = _unity.Resolve<CrudRepository<customer>>();
            _vendorCrud = _unity.Resolve<CrudRepository<vendor>>();
            _carrierCrud = _unity.Resolve<CrudRepository<carrier>>();
            _locationCrud = _unity.Resolve<CrudRepository<location>>();
            _ownerWorkSettingCrud = _unity.Resolve<CrudRepository<owner_work_setting>>();
            _lottemplateCrud = _unity.Resolve<CrudRepository<lot_template>>();
            _lottemplatedetailCrud = _unity.Resolve<CrudRepository<lot_template_detail>>();
            _sysCodeCrud = _unity.Resolve<CrudRepository<sys_code>>();
            _sysCodeDetailCrud = _unity.Resolve<CrudRepository<sys_code_detail>>();
            _rotationRuleCrud = _unity.Resolve<CrudRepository<rotation_rule>>();
            _rotationRuleDetailCrud = _unity.Resolve<CrudRepository<rotation_rule_detail>>();
            _areaCrud = _unity.Resolve<CrudRepository<area>>();
            _areaDetailCrud = _unity.Resolve<CrudRepository<area_detail>>();
            _preallocateRuleCrud = _unity.Resolve<CrudRepository<preallocate_rule>>();
            _preallocateRuleDetailCrud = _unity.Resolve<CrudRepository<preallocate_rule_detail>>();
            _allocateRuleCrud = _unity.Resolve<CrudRepository<allocate_rule>>();
            _allocateRuleDetailCrud = _unity.Resolve<CrudRepository<allocate_rule_detail>>();
            _validationOtRuleCrud = _unity.Resolve<CrudRepository<validation_ot_rule>>();
            _validationOtRuleDetailCrud = _unity.Resolve<CrudRepository<validation_ot_rule_detail>>();
            _lotattributecodeCrud = _unity.Resolve<CrudRepository<lot_attribute_code>>();
            _qcRuleCrud = _unity.Resolve<CrudRepository<qc_rule>>();
            _qcRuleDetailCrud = _unity.Resolve<CrudRepository<qc_rule_detail>>();
            _ownerAlrSettingCrud = _unity.Resolve<CrudRepository<owner_alr_setting>>();
            _ownerOpSettingCrud = _unity.Resolve<CrudRepository<owner_op_setting>>();
            _ownerOpSettingListCrud = _unity.Resolve<CrudRepository<owner_op_setting_list>>();
            _ownerRpSettingCrud = _unity.Resolve<CrudRepository<owner_rp_setting>>();
            _ownerRpSettingListCrud = _unity.Resolve<CrudRepository<owner_rp_setting_list>>();
            _ownerRpSettingudfCrud = _unity.Resolve<CrudRepository<owner_rp_setting_udf>>();
            _ownerOpSettingudfCrud = _unity.Resolve<CrudRepository<owner_op_setting_udf>>();
            _udfmethod = _unity.Resolve<UdfMethod>();
            _importCrud = _unity.Resolve<CrudRepository<import>>();
            _importSettingCrud = _unity.Resolve<CrudRepository<import_setting>>();
            _importSettingDetailCrud = _unity.Resolve<CrudRepository<import_setting_detail>>();
            _ownerTypeSettingCrud = _unity.Resolve<CrudRepository<owner_type_setting>>();
            _skuCrud = _unity.Resolve<CrudRepository<sku>>();
            _vSkuCrud = _unity.Resolve<CrudRepository<v_sku_list>>();
            _sku_udfCrud = _unity.Resolve<CrudRepository<sku_udf>>();
            _skuAliasCrud = _unity.Resolve<CrudRepository<sku_alias>>();
            _skuBarcodeCrud = _unity.Resolve<CrudRepository<sku_barcode>>();
            _skuClassCrud = _unity.Resolve<CrudRepository<sku_class>>();
            _skuLocCrud = _unity.Resolve<CrudRepository<sku_loc>>();
            _skuPackCrud = _unity.Resolve<CrudRepository<sku_pack>>();
            _skuReplenishmentCrud = _unity.Resolve<CrudRepository<sku_replenishment>>();
            _invSkuLocPackCrud = _unity.Resolve<CrudRepository<inv_sku_loc>>();
            _skuRuleCrud = _unity.Resolve<CrudRepository<sku_rule>>();
            _shippingContainerCrud = _unity.Resolve<CrudRepository<shipping_container>>();
            _invCountRuleCrud = _unity.Resolve<CrudRepository<inv_count_rule>>();
            _invCountRuleDetailCrud = _unity.Resolve<CrudRepository<inv_count_rule_detail>>();

            _mergeRuleCrud = _unity.Resolve<CrudRepository<merge_rule>>();
            _mergeRuleFilterCrud = _unity.Resolve<CrudRepository<merge_rule_filter_detail>>();
            _mergeRuleDetailCrud = _unity.Resolve<CrudRepository<merge_rule_detail>>();

            _bomCrud = _unity.Resolve<CrudRepository<bom>>();
            _bom_DetailCrud = _unity.Resolve<CrudRepository<bom_detail>>();

            _wmsUdfPrintCrud = _unity.Resolve<CrudRepository<udf_print>>();

            // These higher-level services are the targets that Save and Delete forward receipt,
            // shipping order, inventory and billing work to.
            _inboundInfoService = _unity.Resolve<InboundInfoService>();
            _outboundInfoService = _unity.Resolve<OutboundInfoService>();
            _invInfoService = _unity.Resolve<InvInfoService>();
            _billingService = _unity.Resolve<BillingService>();
            _containerCrud = _unity.Resolve<ContainerService>();
            _vinv_lotCrud = _unity.Resolve<CrudRepository<vinv_lot>>();
            // The type is fully qualified, so this resolves the multi_platform model from
            // SCM.WMS7.Model.Models.
            _multi_platform = _unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.multi_platform>>();
            _sbServoce = _unity.Resolve<SkuBarcodeService>();
            _userperformancedataService = _unity.Resolve<UserPerformanceDataService>();
            _areaService = _unity.Resolve<SCM.WMS7.Service.LocationManage.AreaService>();
            _zoneService = _unity.Resolve<ZoneService>();
            _carrier_express_carrier_filter = _unity.Resolve<CrudRepository<carrier_express_carrier_filter>>();
            _sealService = _unity.Resolve<SealService>();
            _itemMaterialService = _unity.Resolve<ItemMaterialService>();
            _SkuVendorService = _unity.Resolve<SCM.WMS7.Service.SkuManage.SkuVendorService>();
            _locationConvergeService = _unity.Resolve<LocationConvergeService>();
            
            _og_reportCrud = _unity.Resolve<CrudRepository<og_report>>();
            _og_report_detailCrud = _unity.Resolve<CrudRepository<og_report_detail>>();
  
            _gridPortRuleService = _unity.Resolve<SCM.WMS7.Service.Setting.GridPortRuleService>();

            lpnewSerialService = _unity.Resolve<LpnewSerialService>();
        }

        #region 自动填充模型信息

        /// <summary>
        /// 自动填充数据信息
        /// </summary>
        /// <typeparam name="T">The type of the t.</typeparam>
        /// <param name="oraModel">The ora model.</param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // The shared filler runs first with the stored context, and then the base class filler
            // runs. If both write the same property, the value from the base class is the one that
            // remains.
            CommonMethod.AutoFillModelData<T>(oraModel, unity);
            base.AutoFillModelData(oraModel);
        }
        #endregion

        /// <summary>
        /// Reads a zone by an empty key and throws the result away. The call matters only for the
        /// database round trip it causes. It relies on _zoneCrud having been resolved, so it cannot
        /// be used after either early return in the constructor.
        /// </summary>
        public void Activeted()
        { 
            // 这句话用来预热、激活数据库
            _zoneCrud.GetByID("");
        }

        #region 通用数据保存
        /// <summary>
        /// 新增or修改其他明细数据信息
        /// </summary>
        /// <param name="operation">业务类型</param>
        /// <param name="obj">要保存的数据</param>
        public void Save(string operation, List<object> obj)
        {
            // Starts as an empty list. The PACK, LOT_TEMPLATE and owner setting cases never assign
            // it, and an unrecognized operation matches no case, so none of those paths can reach
            // the exception below.
            var v_operat = new List<object>();
            switch (operation)
            {
                case "PACK":
                    // Every save call in this switch passes an empty string as its first argument.
                    SavePack("", obj);
                    break;
                case "LOT_TEMPLATE":
                    SaveLotTemplate("", obj);
                    break;
                case "SKU":
                    v_operat = SaveSku("", obj);
                    break;
                case "SKU_REPLENISHMENT":
                    v_operat = SaveSkuReplenishment("", obj);
                    break;
                case "RECEIPT":
                    v_operat = _inboundInfoService.SaveReceipt("", obj);
                    break;
                case "RECEIPTDETAIL":
                    v_operat = _inboundInfoService.SaveReceiptDetail("", obj);
                    break;
                case "SHIPPING_ORDER":
                    v_operat = _outboundInfoService.SaveShippingOrder("", obj);
                    break;
                case "SHIPPING_ORDER_DETAIL":
                    // The flag has to be pushed to the outbound service before
                    // SaveShippingOrderDetail runs, because that service is a separate object and
                    // does not read this instance's field.
                    _outboundInfoService.SetIsConvertValue(_isConvertValue);
                    v_operat = _outboundInfoService.SaveShippingOrderDetail("", obj);
                    break;
                case "INV_MOVE_DETAIL":
                    v_operat = _invInfoService.SaveInvMoveInfo("", obj);
                    break;
                case "INV_TRANSFER_DETAIL":
                    v_operat = _invInfoService.SaveInvTransferInfo("", obj);
                    break;
                case "LOCATION":
                    v_operat = SaveLocationInfo("", obj);
                    break;
                case "VAS_CHARGE":
                    v_operat = _billingService.SaveVasChargeInfo("", obj);
                    break;

                case "OWNER_TYPE_SETTING":
                    SaveOwnerType("", obj);
                    break;
                case "OWNER_RP_SETTING":
                    SaveRpSetting("", obj);
                    break;
                case "OWNER_OP_SETTING":
                    SaveOpSetting("", obj);
                    break;
                case "OWNER_INV_SETTING":
                    SaveInvSetting("", obj);
                    break;
            }

            // A null or empty result means the delegated save reported no problems, and the method
            // returns normally.
            if (v_operat != null && v_operat.Count > 0)
            {
                var msg = string.Empty;

                // Each element is cast to List<object> and must have at least two items, with the
                // message at index 1. Any other shape fails with a cast or index exception instead
                // of a BusinessException. For example, two rows whose messages are "SKU missing"
                // and "bad pack" produce the text "SKU missingbad pack", joined with no separator.
                // A null message adds nothing to the text.
                foreach (List<object> itemMsg in v_operat)
                {
                    msg += itemMsg[1]?.ToString();
                }
                // The exception is raised after the delegated save has already run, and this
                // method rolls back none of its work.
                throw new BusinessException(msg);
            }
        }
        #endregion

        #region 通用数据删除
        /// <summary>
        /// 删除其他营运数据信息
        /// </summary>
        /// <param name="operation">操作名称.</param>
        /// <param name="keyValues"></param>
        public void Delete(string operation, List<object[]> keyValues)
        {
            // An operation that matches no case is ignored without any error. Several keys here
            // differ from the matching Save keys, for example OWNERRPSETTING here against
            // OWNER_RP_SETTING in Save, so callers need the exact spelling for each method.
            switch (operation)
            {
                #region 系统设置-基础信息

                #region SKU Class

                #region Code设置
                // keyValues goes to each handler unchanged. Each object array in it holds the key
                // values of one record, and this method does not check the array's length or its
                // types.
                case "ROTATION_RULE":
                    DeleteRotationRule(keyValues);
                    break;
                #endregion

                #region 区域预分配规则

                // Rule deletions in this group run on this class's own delete methods, which use
                // the rule and rule-detail repositories resolved in the constructor.
                case "PREALLOCATE_RULE":
                    DeletePreallocateRule(keyValues);
                    break;
                #endregion

                #region 区域分配规则

                case "ALLOCATE_RULE":
                    DeleteAllocateRule(keyValues);
                    break;
                #endregion

                #region 有效期验证规则

                case "VALIDATION_OT_RULE":
                    DeleteValidationOtRule(keyValues);
                    break;
                #endregion

                #region 质检规则

                case "QC_RULE":
                    DeleteQcRule(keyValues);
                    break;
                #endregion

                #region 区域设置

                case "AREA":
                    DeleteArea(keyValues);
                    break;
                #endregion

                #endregion

                #region 入库指令-入库单

                // Receipt-side deletions are handed to the inbound service, which this class
                // resolved from the same work context.
                case "RECEIPT":
                    _inboundInfoService.DeleteReceipt(keyValues);
                    break;
                #endregion

                #region 入库指令-收货明细数据

                case "RECEIPTDETAIL":
                    _inboundInfoService.DeleteReceiptDetail(keyValues);
                    break;
                #endregion

                #region 质检数据

                // QC and QC_DETAIL are separate keys, so deleting QC headers and deleting QC
                // detail rows are two distinct calls.
                case "QC":
                    _inboundInfoService.DeleteQc(keyValues);
                    break;
                #endregion

                #region 质检数据明细

                case "QC_DETAIL":
                    _inboundInfoService.DeleteQcDetail(keyValues);
                    break;
                #endregion

                #region 系统设置-员工运营数据关系系数设置

                // Unlike Save, the owner setting deletions use keys without underscores.
                case "OWNERRPSETTING":
                    OwnerDelRpSetting(keyValues);
                    break;
                #endregion

                #region 系统设置-货主模块设置

                case "OWNEROPSETTING":
                    OwnerDelOpSetting(keyValues);
                    break;
                #endregion

                #region 出库指令-出库单

                // Shipping order headers and details both go to the outbound service, under
                // separate keys.
                case "SHIPPING_ORDER":
                    _outboundInfoService.DeleteShippingOrder(keyValues);
                    break;
                #endregion

                #region 出库指令-出库明细数据

                case "SHIPPING_ORDER_DETAIL":
                    _outboundInfoService.DeleteShippingOrderDetail(keyValues);
                    break;
                #endregion

                #region 库存移动单据删除

                case "INV_MOVE":
                    _invInfoService.DeleteInvMove(keyValues);
                    break;
                #endregion

                #region 库存移动明细删除

                case "INV_TRANSFER":
                    _invInfoService.DeleteInvTransfer(keyValues);
                    break;
                #endregion

                #region 导入设置删除

                // IMPORT_SETTING is the only import-related key here, and it is handled by a local
                // method.
                case "IMPORT_SETTING":
                    DeleteImportSetting(keyValues);
                    break;
                #endregion

                #region 库存转移明细删除

                // INV_OTRANSFER is a separate key from INV_TRANSFER and calls a different
                // inventory service method.
                case "INV_OTRANSFER":
                    _invInfoService.DeleteInvOtransfer(keyValues);
                    break;
                #endregion

                #region 拌货规则

                case "STOCKUP_RULE":
                    DeleteStockupRule(keyValues);
                    break;
                #endregion

                #region 系统设置-货主库存设置

                // OWNERINVSETTING deletes owner inventory settings, while Save reaches the same
                // area through OWNER_INV_SETTING.
                case "OWNERINVSETTING":
                    OwnerDelInvSetting(keyValues);
                    break;
                #endregion

                #region 库存移动明细删除

                // LPN_DETAIL deletions are also handed to the inventory service.
                case "LPN_DETAIL":
                    _invInfoService.DeleteLpnDetail(keyValues);
                    break;
                #endregion

                #endregion  
            }
        }

        #endregion

        #region 数据导入

        /// <summary>
        /// 数据导入
        /// </summary>
        /// <param name="id"></param>
        /// <param name="operation"></param>
        /// <param name="objectList"></param>
        /// <returns></returns>
        public List<object> SaveImport(string id, string operation, List<object> objectList)
        {
            // The id, operation and rows are passed to ThreadImport unchanged. Its result is
            // returned as it is, so the meaning of each element is whatever ThreadImport puts in
            // that list.
            return this.ThreadImport(id, operation, objectList);
        }

        #endregion

        /// <summary>
        /// 查询成功个数
        /// </summary>
        /// <returns></returns>
        public int GetSonySuccessCount()
        {
            // Returns the current value of getsuccesscount without resetting it, so repeated calls
            // give the same number until something else changes the field.
            return this.getsuccesscount;
        }
    }
}
