/*
 * Holds the per-instance settings and small helpers used by outbound allocation, pre-allocation
 * and cancellation. Setter methods store a wave flag, a whole-order cancel flag, a rotation rule,
 * an extra allocation process and an order-data generator in private fields, so one instance
 * carries that mode between calls. GetReplenishmentTemplateId resolves a replenishment template,
 * preferring a wave template looked up once per wave template id and cached for the instance's
 * lifetime. Both check methods report failure by throwing rather than by returning a value.
 */
namespace SCM.WMS7.Service.Outbound;

using AutoMapper;
using AutoMapper.QueryableExtensions;
using Dapper;
using Nest;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Con.DTO;
using Quantum.Contract.WebWork.IService;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Response;
using Quantum.Framework.Setting;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Entity;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.UnitOfWorks;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.Common.Adjustment;
using Quantum.FrameWorkCore.Common.Utils.Auth;
using Quantum.FrameWorkCore.Common.Utils.Auth.Token;
using Quantum.FrameWorkCore.Common.Utils.FormatEx;
using Quantum.FrameWorkCore.Common.Utils.Help;
using Quantum.FrameWorkCore.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.RequestParameter;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Models;
using Quantum.Infrastructure.Log;
using SCM.Contract.ConvertValue;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.TMS7.Out.DTO;
using SCM.Contract.WMS7.Common;
using SCM.Contract.WMS7.Out.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Inv.InvProvide.ReUse;
using SCM.WMS7.Service.Remote.OutBoundProcess.Reuse;
using System.Security.Cryptography;
using SCM.WMS7.Model.PO;
using SCM.WMS7.Service.BasicInfo;

/// <summary>
/// 出库预分配及正式分配以及取消分配业务方法定义
/// </summary>
public partial class OutboundFunction : BaseService {
    /// <summary>
    /// WorkContext
    /// </summary>
    private IWmsWorkContext _unity;
    /// <summary>
    /// Null until SetAdditionalProcess assigns it.
    /// </summary>
    private OutboundAllocateAdditionalProcess additionalAlloatedProcess = null;
    /// <summary>
    /// False by default; only SetIsWaveOperator changes it, and GetReplenishmentTemplateId consults
    /// the wave cache only while it is true.
    /// </summary>
    private bool isWaveOperator = false;
    /// <summary>
    /// Maps a wave template id to its replenishment template id. A null lookup result is stored
    /// too, so later calls for that id skip the query and fall back to the rule.
    /// </summary>
    private ConcurrentDictionary<string, string> replenishmentTemplateIdMap;
    /// <summary>
    /// Only ever set to true here; SetWholeCancel has no way to clear it.
    /// </summary>
    private bool isWholeCancel = false;
    private string rotationRuleId;
    private SCM.WMS7.Service.Outbound.OrderGenerateData.IOrderGenerateData orderGenerateData;
    private decimal stockqty;
    private List<vinventory> _inventories;
    private List<shipping_preallocate_detail> _preallocateDetails;
    private bool _isB2bOrB2c;
    private IShippingDetailAllocateReUseInv shippingDetailAllocateReUseInv;
    // <summary>
    // 2022.2.27 record the last inv through the allocate
    // </summary>
    private List<vinventory> listinv = new List<vinventory>();

    /// <summary>
    /// 库存分配的额外流程设置，仅用在订单分配处理过程中
    /// </summary>
    /// <param name="process"></param>
    public void SetAdditionalProcess(OutboundAllocateAdditionalProcess process) {
        additionalAlloatedProcess = process;
    }

    /// <summary>
    /// 出库预分配及正式分配以及取消分配业务方法定义构造函数
    /// </summary>
    /// <param name="Unity">Unity容器</param>
    public OutboundFunction(IWmsWorkContext unity) {
        this._unity = unity;
        // Created per instance, so cached template ids live only as long as this object.
        this.replenishmentTemplateIdMap = new ConcurrentDictionary<string, string>();
    }

    /// <summary>
    /// 为对于表的公共字段进行统一的数据赋值
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="oraModel">model</param>
    public void AutoFillModelData<T>(T oraModel) {
        CommonMethod.AutoFillModelData(oraModel, _unity, false, true);
        // CommonMethod fills the common fields first and the base class second, so any field both
        // of them set ends with the base class's value.
        base.AutoFillModelData(oraModel);
    }

    /// <summary>
    /// 分配时候，是否是波次调用
    /// </summary>
    public void SetIsWaveOperator(bool isWaveOperator) {
        this.isWaveOperator = isWaveOperator;
    }

    /// <summary>
    /// 用于手工分配整单取消，执行按照取消条件顺序执行取消规则
    /// </summary>
    public void SetWholeCancel() {
        this.isWholeCancel = true;
    }

    /// <summary>
    /// 手工分配取消分配轮播规则（优先于取消条件顺序）
    /// </summary>
    public void SetRotationRuleId(string rotationRuleId) {
        this.rotationRuleId = rotationRuleId;
    }

    /// <summary>
    /// 手工分配选择分配的规则
    /// </summary>
    public string AssignAllocateRuleId { get; set; }

    /// <summary>
    /// 获取补货模版ID，针对单据维度
    /// </summary>
    public string GetReplenishmentTemplateId(CrudRepositoryBase repo, string waveTempId, Model.Models.allocate_rule_detail rule) {
        // With no rule there is no fallback, so the wave cache is never consulted either.
        if (rule == null) return null;
        string replenishmentTemplateId = null;
        // An empty or null wave template id skips the cache and goes straight to the rule.
        if (this.isWaveOperator && !string.IsNullOrEmpty(waveTempId)) {
            replenishmentTemplateId = this.replenishmentTemplateIdMap.GetOrAdd(waveTempId, (waveTemplatedId) => {
                // 缓存请求波次补货模板ID
                return repo.GetQueryableByQuery<wave_template>(n => n.WAVE_TEMPLATE_ID == waveTemplatedId && n.IS_REPLENISHMENT == "Y").Select(s => s.REPLENISHMENT_TEMPLATE_ID).FirstOrDefault();
            });
        }
        // Example: if the wave lookup gave "T1", the result is "T1". Otherwise a rule with
        // IS_REPLENISHMENT "Y" and template "R1" gives "R1", and any other rule gives null.
        return replenishmentTemplateId ?? (rule.IS_REPLENISHMENT == "Y" ? rule.REPLENISHMENT_TEMPLATE_ID : null);
    }


    /// <summary>
    /// 2020-7-30 检查强制替代取消分配
    /// </summary>
    public void CheckReplaceStatus(int orderStatus) {
        // Only status 200 is rejected; every other value returns without effect.
        if (orderStatus == 200) {
            throw new BusinessException(C.R("取消替代状态不允许分配"));
        }
    }

    /// <summary>
    /// 设置
    /// </summary>
    public void SetOrderGenerateDataProcess(Outbound.OrderGenerateData.IOrderGenerateData orderGenerateData) {
        this.orderGenerateData = orderGenerateData;
    }

    /// <summary>
    /// 判断sku是不是停用了 (BaseInfoService.CheckSkuEnableStatu: it needs only the warehouse, so an instance without a context runs it)
    /// </summary>
    public void CheckSkuEnableStatu(List<string> skuIds, string ownerId, SCM.RoleManage.DTO.WHConfigQueryDTO wh) {
        // A fresh service is created on each call, and the result is reported only by whether it
        // throws.
        new BaseInfoService(null).CheckSkuEnableStatu(skuIds, ownerId, wh);
    }
}
