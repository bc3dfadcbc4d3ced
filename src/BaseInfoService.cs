/*
 * Holds, for the base-information part of BaseInfoService, one repository field per entity
 * (owners, SKUs, locations, rules, BOMs and more), references to sibling services, and
 * per-operation state such as the current order, warehouse template, UDF settings and result
 * lists. The three methods shown do not go through those repository fields; each resolves a
 * CrudRepositoryBase (and, for serial parsing, a SerialRuleService) from the `unity` work context,
 * so that context must be set before any of them runs. UsingWhUomId rewrites UOM ids in place from
 * pack details, GetAllocateRuleId walks a line-to-SKU-to-owner fallback for the allocation rule,
 * and GetSerialByBarcode picks a serial rule the same way before parsing a barcode.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Setting;
using SCM.WMS7.Service.TaskPerformance;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.LocationManage;
using SCM.WMS7.Service.Inbound.Putaway;
using SCM.WMS7.Service.SkuManage;
using SCM.RoleManage.DTO;
using System.Collections.Generic;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region Crud声明
        /// <summary>
        /// Unit of work over scmwmsContext; the methods shown in this part get their repository
        /// from `unity` instead of from this field.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitofWork;

        #region 仓库
        /// <summary>
        /// 仓库储存介质
        /// </summary>
        private CrudRepository<zone> _zoneCrud;

        #endregion 仓库

        #region 物料

        /// <summary>
        /// 计量单位存储介质
        /// </summary>
        private CrudRepository<uom> _uomCrud;

        /// <summary>
        /// 配置方案储存介质
        /// </summary>
        private CrudRepository<pack> _packCrud;

        /// <summary>
        /// 配置方案明细储存介质
        /// </summary>
        private CrudRepository<pack_detail> _packDetailCrud;

        /// <summary>
        /// 容器类型储存
        /// </summary>
        private CrudRepository<shipping_container> _shippingContainerCrud;

        /// <summary>
        /// 批次模板储存介质
        /// </summary>
        private CrudRepository<lot_template> _lottemplateCrud;

        /// <summary>
        /// 批次模板明细储存介质
        /// </summary>
        private CrudRepository<lot_template_detail> _lottemplatedetailCrud;

        #endregion 物料

        #region BS设置

        /// <summary>
        /// 系统设置
        /// </summary>
        private CrudRepository<sys_setting> _sysSettingCrud;

        #endregion BS设置

        #region 货主

        /// <summary>
        /// 货主信息实体类
        /// </summary>
        private CrudRepository<owner> _ownerCrud;

        /// <summary>
        /// 货主ALR设置
        /// </summary>
        private CrudRepository<owner_alr_setting> _ownerAlrSettingCrud;

        /// <summary>
        /// 入库设置
        /// </summary>
        private CrudRepository<owner_rp_setting> _ownerRpSettingCrud;

        /// <summary>
        /// 入库设置列表
        /// </summary>
        private CrudRepository<owner_rp_setting_list> _ownerRpSettingListCrud;

        /// <summary>
        /// 入库设置UDF
        /// </summary>
        private CrudRepository<owner_rp_setting_udf> _ownerRpSettingudfCrud;

        /// <summary>
        /// 出库设置
        /// </summary>
        private CrudRepository<owner_op_setting> _ownerOpSettingCrud;

        /// <summary>
        /// 出库设置列表
        /// </summary>
        private CrudRepository<owner_op_setting_list> _ownerOpSettingListCrud;

        /// <summary>
        /// 出库设置UDF
        /// </summary>
        private CrudRepository<owner_op_setting_udf> _ownerOpSettingudfCrud;

        /// <summary>
        /// 类型设置
        /// </summary>
        private CrudRepository<owner_type_setting> _ownerTypeSettingCrud;

        /// <summary>
        /// 业务设置 实体
        /// </summary>
        private CrudRepository<owner_work_setting> _ownerWorkSettingCrud;

        #endregion 货主

        #region 客户

        /// <summary>
        /// 客户储存介质
        /// </summary>
        private CrudRepository<customer> _customerCrud;

        #endregion 客户

        #region 供应商

        /// <summary>
        /// 供应商储存介质
        /// </summary>
        private CrudRepository<vendor> _vendorCrud;

        #endregion 供应商

        #region 承运商

        /// <summary>
        /// 承运商
        /// </summary>
        private CrudRepository<carrier> _carrierCrud;

        #endregion 承运商

        #region 库位

        private CrudRepository<location> _locationCrud;

        #endregion 库位

        #region 系统代码

        /// <summary>
        /// Header and detail repositories for system codes; the detail rows sit in their own table.
        /// </summary>
        private CrudRepository<sys_code> _sysCodeCrud;

        private CrudRepository<sys_code_detail> _sysCodeDetailCrud;

        #endregion 系统代码

        #region 轮询策略

        /// <summary>
        /// Rotation rules are split into a header and detail rows, like the other rule pairs below.
        /// </summary>
        private CrudRepository<rotation_rule> _rotationRuleCrud;

        private CrudRepository<rotation_rule_detail> _rotationRuleDetailCrud;

        #endregion 轮询策略

        #region 库区

        private CrudRepository<area> _areaCrud;

        private CrudRepository<area_detail> _areaDetailCrud;

        #endregion 库区

        #region 上架策略

        /// <summary>
        /// Preallocate rules, grouped under the putaway-strategy region, with their detail rows on
        /// the next field.
        /// </summary>
        private CrudRepository<preallocate_rule> _preallocateRuleCrud;

        private CrudRepository<preallocate_rule_detail> _preallocateRuleDetailCrud;

        #endregion 上架策略

        #region 拣货策略

        /// <summary>
        /// Allocate rule headers; GetAllocateRuleId reads rule ids from sku_rule and owner rows,
        /// not from this repository.
        /// </summary>
        private CrudRepository<allocate_rule> _allocateRuleCrud;

        private CrudRepository<allocate_rule_detail> _allocateRuleDetailCrud;

        #endregion 拣货策略

        #region QC_Method

        /// <summary>
        /// Validation rules for the QC_Method region, header plus detail.
        /// </summary>
        private CrudRepository<validation_ot_rule> _validationOtRuleCrud;

        private CrudRepository<validation_ot_rule_detail> _validationOtRuleDetailCrud;

        #endregion QC_Method

        #region 属性模板

        private CrudRepository<lot_attribute_code> _lotattributecodeCrud;

        #endregion 属性模板

        #region 质检方案

        private CrudRepository<qc_rule> _qcRuleCrud;

        private CrudRepository<qc_rule_detail> _qcRuleDetailCrud;

        #endregion 质检方案

        #region 导入数据映射

        /// <summary>
        /// Import definitions plus their setting header and setting detail rows.
        /// </summary>
        private CrudRepository<import> _importCrud;

        private CrudRepository<import_setting> _importSettingCrud;

        private CrudRepository<import_setting_detail> _importSettingDetailCrud;

        #endregion 导入数据映射

        #region 物料

        /// <summary>
        /// SKU data and its related tables: UDFs, aliases, barcodes, classes, location links,
        /// packs, replenishment and rules.
        /// </summary>
        private CrudRepository<sku> _skuCrud;

        private CrudRepository<v_sku_list> _vSkuCrud;

        private CrudRepository<sku_udf> _sku_udfCrud;

        private CrudRepository<sku_alias> _skuAliasCrud;

        private CrudRepository<sku_barcode> _skuBarcodeCrud;

        private CrudRepository<sku_class> _skuClassCrud;

        private CrudRepository<sku_loc> _skuLocCrud;

        private CrudRepository<sku_pack> _skuPackCrud;

        private CrudRepository<sku_replenishment> _skuReplenishmentCrud;

        /// <summary>
        /// Typed for inv_sku_loc rows, though its name also mentions a pack.
        /// </summary>
        private CrudRepository<inv_sku_loc> _invSkuLocPackCrud;

        /// <summary>
        /// sku_rule rows are keyed by owner and SKU; the methods below read them through a resolved
        /// CrudRepositoryBase rather than this field.
        /// </summary>
        private CrudRepository<sku_rule> _skuRuleCrud;

        #endregion 物料

        #region 盘点策略

        private CrudRepository<inv_count_rule> _invCountRuleCrud;

        private CrudRepository<inv_count_rule_detail> _invCountRuleDetailCrud;

        #endregion 盘点策略

        #region 合并策略

        /// <summary>
        /// Merge rules have a header, filter details and details, held in three repositories.
        /// </summary>
        private CrudRepository<merge_rule> _mergeRuleCrud;

        private CrudRepository<merge_rule_filter_detail> _mergeRuleFilterCrud;

        private CrudRepository<merge_rule_detail> _mergeRuleDetailCrud;
        #endregion 合并策略

        #region BOM
        /// <summary>
        /// BOM储存介质
        /// </summary>
        private CrudRepository<bom> _bomCrud;
        /// <summary>
        /// BOM详情储存介质
        /// </summary>
        private CrudRepository<bom_detail> _bom_DetailCrud;
        #endregion

        #region UDF打印配置响应存储介质

        /// <summary>
        ///  UDF打印配置响应存储介质
        /// </summary>
        private CrudRepository<udf_print> _wmsUdfPrintCrud;

        #endregion UDF打印配置响应存储介质

        #region 反馈数据
        /// <summary>
        /// 反馈表存储
        /// </summary>
        private CrudRepository<vinv_lot> _vinv_lotCrud;

        /// <summary>
        /// 平台对接信息
        /// </summary>
        private CrudRepository<multi_platform> _multi_platform;

        /// <summary>
        /// 另一种快递货不匹配配置
        /// </summary>
        private CrudRepository<carrier_express_carrier_filter> _carrier_express_carrier_filter;

        #endregion

        #region 入库思路二

        /// <summary>
        /// These service fields carry no access modifier, so they are private like the repository
        /// fields.
        /// </summary>
        InboundInfoService _inboundInfoService;

        OutboundInfoService _outboundInfoService;
        SealService _sealService;
        ItemMaterialService _itemMaterialService;
        /// <summary>
        /// Holds a ContainerService, not a CrudRepository, despite the Crud suffix.
        /// </summary>
        ContainerService _containerCrud;
        InvInfoService _invInfoService;
        BillingService _billingService;
        SkuBarcodeService _sbServoce;
        UserPerformanceDataService _userperformancedataService;
        AreaService _areaService;
        ZoneService _zoneService;
        GridPortRuleService _gridPortRuleService;
        SkuVendorService _SkuVendorService;
        LocationConvergeService _locationConvergeService;

        /// <summary>
        /// OG验货信息
        /// </summary>
        private CrudRepository<og_report> _og_reportCrud;

        /// <summary>
        /// OG验货详情
        /// </summary>
        private CrudRepository<og_report_detail> _og_report_detailCrud;
        #endregion

        #endregion Crud声明


        private UdfMethod _udfmethod;
        /// <summary>
        /// Work context that the methods below resolve CrudRepositoryBase and SerialRuleService
        /// from; it has to hold a context before they are called, since each call dereferences it.
        /// </summary>
        private IWmsWorkContext unity;

        /// <summary>
        /// 仓库模板
        /// </summary>
        private WHConfigQueryDTO _whModel;
        private LpnewSerialService lpnewSerialService;

        /// <summary>
        /// 保存上一次入库单是否进行库存插入的标志
        /// </summary>
        private bool _IsReceiptDetailForInv = false;

        private int getsuccesscount;

        /// <summary>
        /// 登录账号
        /// </summary>
        private string Identity;

        private QueryModel Query;


        private UserLisenseOption userLisenseOption;

        /// <summary>
        /// The results of the second- and third-party saves, which the saves add to and ExecResult2nd/3rd give back.
        /// </summary>
        private List<SyncResult> execResult2nd = new List<SyncResult>();
        private List<SyncResult> execResult3rd = new List<SyncResult>();
        private SonyService _sonyService;
        #region 出库三思路

        /// <summary>
        /// State for the third outbound approach, kept alongside the order, its warehouse template
        /// and the follow-up results.
        /// </summary>
        private string _orderId;

        /// <summary>
        /// 发货令
        /// </summary>
        private shipping_order _order;

        /// <summary>
        /// 表示发货仓模板。
        /// </summary>
        private WHConfigQueryDTO _whConfig;

        /// <summary>
        /// 后续处理结果
        /// </summary>
        private List<SyncResult> execResult;

        #endregion

        /// <summary>
        /// 附加校验，用于控制是外部系统（指令驱动）还是内部系统调用（后台驱动）
        /// </summary>
        private IAdditionProcessor<string> additionalProcess;

        /// <summary>
        /// 获取Where条件字符串
        /// </summary>
        private string @where;

        /// <summary>
        /// 查询选项，控制码制反转换、码制批次校验开关
        /// </summary>
        private ReceiptOptions receiptOptions;

        /// <summary>
        /// 波次上架预整箱处理
        /// </summary>
        private PutawayPrePackProcess _putawayPrePackProcess;
        /// <summary>
        /// 是否允许入库后做盘点
        /// </summary>
        bool isAllowInvCountAfterREC;

        /// <summary>
        /// 是否进行码制反转换
        /// </summary>
        private bool _isNoConvertValue;
        /// <summary>
        /// 批次属性
        /// </summary>
        LotAttributeApiDTO _lotAttribute;

        /// <summary>
        /// 箱号
        /// </summary>
        private string _cartonNo;

        /// <summary>
        /// 箱号对应的数量
        /// </summary>
        private decimal _caseQty;
        /// <summary>
        /// 发货单号
        /// </summary>
        private string _shippingOrderId;
        /// <summary>
        /// 入库单明性
        /// </summary>
        List<receipt_detail_history> _receiptDetailHistoies;

        /// <summary>
        /// udf设置
        /// </summary>
        private UDFSettingDTO udf;
        /// <summary>
        /// Maps each shipping pick detail to a decimal value.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> wavePickDatas;

        /// <summary>
        /// 批量换算商品单位ID: each info's UOM_ID becomes the unit id of its pack's detail - the
        /// detail with that UOM_ID, else the one whose UOM is the given value; a value that matches
        /// no detail of the pack is left as it is.
        /// </summary>
        public void UsingWhUomId(List<PackDetailPrimaryInfo> infos)
        {
            // Distinct pack ids let a single query fetch every pack detail the batch needs; with
            // an empty list the loop below has nothing to do.
            var packIds = infos.Select(n => n.PACK_ID).Distinct().ToList();
            // Loaded once per call; all matching afterwards runs in memory against this result.
            var packDetails = unity.Resolve<CrudRepositoryBase>().GetByQuery<pack_detail>(d => packIds.Contains(d.PACK_ID));
            // Each info is handled on its own; several infos may share a pack and hit the same
            // detail rows.
            foreach (var info in infos)
            {
                // The first search treats the incoming value as a unit id, the second as a unit
                // code, so callers may pass either. Example: pack P1 has a detail with UOM_ID "U1"
                // and UOM "C1"; an info (P1, "C1") misses the first search, hits the second and
                // becomes "U1", while (P1, "U1") matches first and stays "U1". When several
                // details match, the first in query order wins.
                var detail = packDetails.FirstOrDefault(d => d.PACK_ID == info.PACK_ID && d.UOM_ID == info.UOM_ID)
                    ?? packDetails.FirstOrDefault(d => d.PACK_ID == info.PACK_ID && d.UOM == info.UOM_ID);
                // No matching detail leaves the value untouched and raises no error, so the caller
                // cannot tell converted and unconverted infos apart.
                if (detail != null)
                {
                    // Writes straight into the caller's object; the method returns nothing, so the
                    // list passed in is the result.
                    info.UOM_ID = detail.UOM_ID;
                }
            }
        }

        /// <summary>
        /// 按明细、SKU规则、货主规则的顺序取分配规则ID: the line's own rule, else its SKU rule's,
        /// else its owner's (as OutboundFunction does for order lines).
        /// </summary>
        private string GetAllocateRuleId(string allocateRuleId, string ownerId, string skuId)
        {
            // An empty string counts as no rule, the same as null, and moves on to the SKU rule.
            if (!string.IsNullOrEmpty(allocateRuleId))
            {
                // A rule set on the line wins over both the SKU and owner settings.
                return allocateRuleId;
            }
            var crud = unity.Resolve<CrudRepositoryBase>();
            // sku_rule is looked up by owner and SKU together; the null-conditional yields null
            // when no such row exists.
            var skuRuleId = crud.GetByID<sku_rule>(ownerId, skuId)?.ALLOCATE_RULE_ID;
            // Example: line rule empty, SKU rule "R2" gives "R2"; no sku_rule row and owner rule
            // "R3" gives "R3". Without an owner row the result is null, and an empty owner value
            // is returned as it is.
            return !string.IsNullOrEmpty(skuRuleId) ? skuRuleId : crud.GetByID<owner>(ownerId)?.ALLOCATE_RULE_ID;
        }

        /// <summary>
        /// 条码解析序列号: the serial rule of the owner's SKU (the owner's rule when the SKU has
        /// none) parses the scanned barcode into its serial numbers (SERIAL_NO_LIST).
        /// </summary>
        public SerialNOQueryDTO GetSerialByBarcode(string ownerId, string skuId, string barcode)
        {
            // One repository instance serves all three lookups below.
            var crud = unity.Resolve<CrudRepositoryBase>();
            var skuRule = crud.GetByID<sku_rule>(ownerId, skuId);
            // The owner's serial rule is used when the SKU has no rule row or that row's
            // SERIAL_RULE_ID is null or empty; otherwise the SKU's own rule id is taken.
            var serialRuleId = string.IsNullOrEmpty(skuRule?.SERIAL_RULE_ID) ? crud.GetByID<owner>(ownerId)?.SERIAL_RULE_ID : skuRule.SERIAL_RULE_ID;
            // The service comes from the work context for each call, and the parameter step and
            // the analysis below run on this same instance.
            var serialRuleService = unity.Resolve<SerialRuleService>();
            // SetParam receives the sku_rule row itself, even when the serial rule came from the
            // owner, and that row is null when the SKU has no rule.
            serialRuleService.SetParam(skuRule);
            // The chosen rule row is loaded by id and handed, with the raw barcode, to the
            // analysis, whose result is returned unchanged.
            return serialRuleService.SerialAnalysisReturn(crud.GetByID<serial_rule>(serialRuleId), barcode);
        }
    }
}
