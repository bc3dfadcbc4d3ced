/*
 * Reads system code rows (sys_code_detail) of one code type from the cached "SYS_CODE_DETAIL"
 * table and turns codes into display names. The public constants are the type names callers pass
 * in. An instance keeps a current type and a lazily built, filtered view of the cache; SetType,
 * GetDetails and GetDetail(type, code) switch that type, and every other lookup reads it.
 * GetDetailName picks a display name from a fixed in-class map, a resource key, or the English or
 * Chinese description. GetDBDetail is the one lookup that queries the database instead of the
 * cache.
 */
using Microsoft.Extensions.Primitives;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// Lookups on one instance share its current type, so switching the type for one call changes
    /// what every later call on the same instance reads.
    /// </summary>
    public class SysCodeSetting
    {
        #region 字段和属性

        /// <summary>
        /// These values are matched against SYS_CODE_TYPE. Some constants share a value and so read
        /// the same rows: ORDER_STATUS and SHIPPING_ORDER_STATUS are both "OrderStatus",
        /// ASSEMBLY_STATUS and ASSEMBLY_ORDER_STATUS are both "AssemblyStatus", and MOVE_STATUS and
        /// INV_MOVE_STATUS are both "MoveStatus".
        /// </summary>
        public static readonly string INVENTORY_QUERY = "InvQueryType";                             //库存查询类型
        public static readonly string RECEIPT_TYPE = "ReceiptType";                                 //入库单类型
        public static readonly string RECEIPT_STATUS = "ReceiptStatus";                             //入库单状态
        public static readonly string ORDER_STATUS = "OrderStatus";                                 //出库单状态
        public static readonly string PUTAWAY_STATUS = "PutawayStatus";                             //上架单状态
        public static readonly string BUSINESS_TYPE = "BusinessType";                               //WMS交易类型                                      
        public static readonly string TRANSFERTYPE = "TransferType";                                //调拨类型
        public static readonly string OTRANSFERTYPE = "OTransferType";                              //外部调拨单类型
        public static readonly string OTRANSFER_STATUS = "OTransferStatus";                         //外部调拨状态
        public static readonly string TRANSFER_STATUS = "TransferStatus";                           //调拨单状态
        public static readonly string MOVE_STATUS = "MoveStatus";                                   //移动单状态
        public static readonly string CHARGETYPE = "ChargeType";                                    //费用类型
        public static readonly string BILLING_REC_STATEMENT_STATUS = "BillingRecStatementStatus";   //对帐单
        public static readonly string BILLING_PAY_STATEMENT_STATUS = "BillingPayStatementStatus";   //应付对账单
        public static readonly string ASSEMBLY_STATUS = "AssemblyStatus";                           //组装单状态
        public static readonly string DISASSEMBLY_STATUS = "DisassemblyStatus";                     //拆解单状态
        public static readonly string VAS_STATUS = "VasStatus";                                     //增值服务状态
        public static readonly string PRODUCE_SCRAP_STATUS = "ProduceScrapStatus";                  //生产报废单状态
        public static readonly string ABNORMAL_WORK_ORDER_STATUS = "AbnormalStatus";                //异常工单状态
        public static readonly string MAINTENANCE_ORDER_STATUS_SC = "MaintenanceOrderStatus";       //维修工单状态
        public static readonly string DISASSEMBLY_DETAIL_STATUS = "DisassemblyDetailStatus";        //拆解信息状态
        public static readonly string SHIPPING_CONTAINER_STATUS = "ShippingContainerStatus";        //装车箱状态
        public static readonly string SAMPLING_CONTAINER_STATUS = "SamplingContainerStatus";        //发货抽检容器状态
        public static readonly string SAMPLING_CONTAINER_TASK_TYPE = "SamplingType";                //发货抽检容器抽检类型
        public static readonly string LOAD_STATUS = "LoadStatus";                                   //托书状态
        public static readonly string LOAD_MODE = "LoadMode";                                       //装载模式
        public static readonly string INV_ARRANGE_STATUS = "InvArrangeStatus";                      //库存整理单状态
        public static readonly string WAVE_STATUS = "WaveStatus";                                   //波次单状态
        public static readonly string BILLING_INVOICE_STATUS = "BillingInvoiceStatus";             //费用单状态
        public static readonly string DISTRIBUTE_STATUS = "DistributeStatus";                       //配货单状态
        public static readonly string CONTRACT_STATUS = "BillingContractStatus";                    //合约状态
        public static readonly string CONTRACT_CLAUSE = "ContractClause";                           //合约条款
        public static readonly string SHIPPING_ORDER_TYPE = "ShippingOrderType";                    //发货订单类型
        public static readonly string SHIPPING_ORDER_STATUS = "OrderStatus";                        //发货订单状态
        public static readonly string ASSEMBLY_ORDER_STATUS = "AssemblyStatus";                     //流通加工单状态
        public static readonly string OUTBOUND_OPERATE_STEP = "ExecuteOpStep";                      //工单出库操作状态
        public static readonly string MANUFACTURE_REQUIRED_STATUS = "ManufactureRequiredStatus";    //用料需求单状态
        public static readonly string MANUFACTURE_PLAN_STATUS = "ManufacturePlanStatus";            //生产计划单状态
        public static readonly string HANDOVER_STATUS = "HandoverStatus";                           //交接单状态
        public static readonly string HANDLABEL_STATUS = "HandLabelStatus";                         //手持标签状态
        public static readonly string BILLING_BUSINESS_TYPE = "BillingBusinessType";                //计费交易类型
        public static readonly string LPN_TYPE = "LpnType";                                         //物料单独编码生成规则
        public static readonly string CONTAINER_BINDING_TYPE = "ContainerBindingType";              //容器绑定类型
        public static readonly string GRID_PORT_TYPE = "GridPortType";                              //格口类型
        public static readonly string GRID_PORT_STATUS = "GridPortStatus";                          //格口状态
        public static readonly string SERIAL_INTERCEP_TTYPE = "SerialInterceptType";                //序列号录入拦截类型
        public static readonly string SHIPPING_SERIAL_INTERCEP_TTYPE = "ShippingSerialInterceptType";     //发货作业序列号录入拦截类型
        public static readonly string PURCHASE_SERIAL_INTERCEP_TTYPE = "PurchaseSerialInterceptType";     //入库上架作业序列号录入拦截类型
        public static readonly string RETURN_SERIAL_INTERCEP_TTYPE = "ReturnSerialInterceptType";  //退货上架作业序列号录入拦截类型
        public static readonly string CONTAINERS_TYPE = "ContainersType";                           //容器类型
        public static readonly string LOCATION_STATUS = "LocStatus";                                //库位状态
        public static readonly string LOCATION_USAGE = "LocUsage";                                  //库位用途
        public static readonly string WAVE_PICK_TASK_STATUS = "TaskStatus";                         //拣货工作状态
        public static readonly string WAVE_PICK_TASK_TYPE = "PickTaskType";                         //拣货工作类型
        public static readonly string LABLE_TYPE = "LableType";                                     //标签类型
        public static readonly string INV_COUNT_STATUS = "InvCountStatus";                          //盘点状态
        public static readonly string INV_COUNT_MODE = "InvCountMode";                              //盘点模式
        public static readonly string LABOUR_TYPE = "LabourType";                                    //账号类型
        public static readonly string LABOUR_STATUS = "LabourStatus";                               //账号状态
        public static readonly string INV_ADJ_STATUS = "AdjStatus";                                 //库存调整单状态
        public static readonly string INV_MOVE_STATUS = "MoveStatus";                               //库存移动状态
        public static readonly string REPLACEMENT_ORDER_STATUS = "ReplacementOrderStatus";          //更换耗材单状态
        public static readonly string REPLACEMENT_TYPE = "ReplacementType";                         //更换类型
        public static readonly string MAINTENANCE_TRACKING_STATUS = "MaintenanceTrackingStatus";    //维护跟踪状态
        public static readonly string MAINTENANCE_TRACKING_TYPE = "MaintenanceTrackingType";        //维护跟踪类型
        public static readonly string LOC_CONVERGE_STATUS = "LocConvergeStatus";                    //库位汇总作业状态
        public static readonly string SUB_MODULE_THREADS_COUNT = "SubModuleThreadsCount";           //子模块日志线程数量
        public static readonly string PRIORITY = "Priority";                                        //优先级
        public static readonly string STOCKUP_STATUS = "StockupStatus";                             //备货单状态
        public static readonly string LOC_GROUP_MODE = "LocGroupMode";                              //库位分组模式
        public static readonly string TALLY_WORK_STATUS = "TallyWorkStatus";                        //理货单状态
        public static readonly string LOC_CAREGORY_SC = "LocCategory";                              //库位类型
        public static readonly string SkuPieceLocOptimizeAdjStatus = "SkuPieceLocOptimizeAdjStatus";    //拣货面优化整理单状态

        /// <summary>
        /// Types listed here get their display names from this map, and GetDetailName never reads
        /// their rows. C.R runs once, when the static fields are initialized, so these names are
        /// fixed at that moment rather than looked up on each call.
        /// </summary>
        private static readonly Dictionary<string, List<KeyValuePair<string,string>>> SETTING_MAP = new Dictionary<string, List<KeyValuePair<string, string>>> 
        {
            {DISTRIBUTE_STATUS, new List<KeyValuePair<string, string>>{
                                    new KeyValuePair<string, string>("10",C.R("Common_000087")),
                                    new KeyValuePair<string, string>("20",C.R("Common_000088")),
                                    new KeyValuePair<string, string>("30",C.R("Common_000089"))
            }
            }                          
        };      

        /// <summary>
        /// The current code type. The filter in Details reads it each time the sequence is
        /// enumerated, not only when the sequence is built.
        /// </summary>
        private string _type;
        private sys_code _sys;
        /// <summary>
        /// A null value means Details must rebuild the view on its next read.
        /// </summary>
        private IEnumerable<sys_code_detail> _details;
        /// <summary>
        /// Stays null when the type-only constructor is called without a context. GetDBDetail then
        /// falls back to the current work context.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext _unity;
        public void SetType(string type)
        {
            _type = type;
            // Clearing the cached view makes the next Details read go back to the cache for the
            // new type.
            _details = null;
        }

        public IEnumerable<sys_code_detail> Details
        {

            get
            {
                // The view is built on first read only, so the cache source is fetched once per
                // instance and type reset.
                if (_details == null)
                {
                    var detailSource = Utility.GetCacheData<sys_code_detail>("SYS_CODE_DETAIL", this._unity);
                    // Where is deferred and its lambda reads this._type on each enumeration. The
                    // sequence therefore follows the current _type even when _type changes without
                    // _details being cleared.
                    _details = detailSource.Where(n => n.SYS_CODE_TYPE == this._type);
                }
                return _details;
            }
        }

        #endregion

        public SysCodeSetting(Quantum.Framework.IWmsWorkContext unity) 
        {
            _unity = unity;

        }

        /// <summary>
        /// 获取单个系统编码
        /// </summary>
        /// <param name="type">类型编码</param>
        /// <param name="code">系统编码</param>
        /// <returns>返回系统编码</returns>
        public sys_code_detail GetDetail(string type,string code)
        {
            // This sets _type without clearing _details. The result is still correct for the new
            // type, because the deferred filter in Details reads _type when GetDetail enumerates
            // it.
            _type = type;
            return GetDetail(code);
        }

        /// <summary>
        /// 获取系统编码集合
        /// </summary>
        /// <param name="type">类型编码</param>
        /// <returns>返回系统编码集合</returns>
        public List<sys_code_detail> GetDetails(string type)
        {
            // The instance switches to the given type before the details are read.
            SetType(type);
            // ToList takes a snapshot, so the returned list does not change if the instance's type
            // is switched later.
            return Details.ToList();
        }

        /// <summary>
        /// When unity is omitted, _unity stays null. Details passes that null on to the cache
        /// reader, and GetDBDetail falls back to the current work context.
        /// </summary>
        public SysCodeSetting(string type, Quantum.Framework.IWmsWorkContext unity = null)
        {
            _type = type;
            if (unity != null)
            {
                _unity = unity;
            } 
        }

        /// <summary>
        /// 获取全部类型数据
        /// </summary>
        /// <returns></returns>
        public List<sys_code_detail> GetAllDetail() 
        {
            // Having no rows for the type counts as an error here, unlike GetDetails, which
            // returns an empty list.
            if (!Details.Any()) 
            {
                // The message names the missing type.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"未找到:{this._type}类型数据!");
            }
            // Details is built by Where, so the cast fails and a new list is materialized from the
            // current type's rows.
            return (Details as List<sys_code_detail>)?? Details.ToList();
        }

        /// <summary>
        /// The current type's row for the code, read from the database rather than the cache.
        /// </summary>
        public sys_code_detail GetDBDetail(string code)
        {
            // The query uses the instance's current _type together with the given code.
            return (_unity ?? Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<Quantum.Framework.IWmsWorkContext>())
                .Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()
                .Get<sys_code_detail>(n => n.SYS_CODE_TYPE == _type && n.SYS_CODE == code, true);
        }

        public sys_code_detail GetDetail(string code)
        {
            // The code must match exactly. The first matching row is returned, or null when the
            // type has no such code.
            return this.Details.FirstOrDefault(n => n.SYS_CODE == code);
        }

        public bool HasDetail(string code)
        {
            return GetDetail(code) == null;
        }

        public string GetDetailName(string code)
        {
            // Map types are settled entirely inside this branch.
            if (SETTING_MAP.ContainsKey(this._type))
            {
                // FirstOrDefault on KeyValuePair returns the default pair when nothing matches,
                // and that pair's Key is null. For example, code "40" under DISTRIBUTE_STATUS
                // finds nothing, so the code "40" itself is returned.
                var names = SETTING_MAP[this._type].FirstOrDefault(n => n.Key == code);
                if (!string.IsNullOrEmpty(names.Key))
                {
                    return names.Value;
                }
                return code;
            }
            var detail = GetDetail(code);

            // An unknown code is returned unchanged, so callers always get a non-null string for a
            // non-null code.
            if (detail == null)
            {
                return code;
            }

            // The resource key is used only when C.R returns something other than the key itself.
            // A key that C.R hands back unchanged falls through to the description columns.
            if (detail.RESOURCE_KEY.IsNotNullOrEmpty() && detail.RESOURCE_KEY != C.R(detail.RESOURCE_KEY))
            {
                return C.R(detail.RESOURCE_KEY);
            }
            var currentLanguage = Quantum.FrameWorkCore.UserSession.UserContext.GetUserLanguages();

            // The language check ignores case through ToUpper, so "en-us" also selects
            // SYS_CODE_DESCR_EN. An empty English description falls back to the Chinese one.
            if (currentLanguage != null && currentLanguage.ToUpper() == "EN-US" && !string.IsNullOrEmpty(detail.SYS_CODE_DESCR_EN))
            {
                return detail.SYS_CODE_DESCR_EN;
            }

            // This is the fallback for every other language, and it may itself be null or empty.
            return detail.SYS_CODE_DESCR_CH;



        }

        public bool HasProcess(int process)
        {
            // Only active rows ("Y") count. The int is compared through ToString, so 10 matches
            // the code "10" but not "010".
            return Details.Any(n => n.IS_ACTIVE == "Y" && n.SYS_CODE == process.ToString());
        }

        /// <summary>
        /// For example, with status 10, 20 and 30, where row 20 is inactive, the result is
        /// "name10,name30". The order of the arguments is kept, and the result is an empty string
        /// when no code is active.
        /// </summary>
        public string GetValidDetailNames(params int[] status)
        {
            List<string> names = new List<string>();
            foreach (var process in status)
            {
                if (HasProcess(process))
                {
                    // The name is resolved through GetDetailName, so map types and resource keys
                    // apply here too.
                    names.Add(GetDetailName(process.ToString()));
                }
            }
            return String.Join(",", names);
        }
    }
}
