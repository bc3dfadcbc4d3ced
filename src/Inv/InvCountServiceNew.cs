/*
 * Records physical count results against an existing inventory count order, and also creates count
 * orders with their first-count lines. For counting, SetParam picks the order and count type and
 * SetInvCountInfo supplies the counted inputs. ExecInvCount then validates them and turns them
 * into lines: stored lines are matched first, then stock, then overage lots, then plain added
 * lines. It derives quantities and statuses, queues the inserts and the order update, and commits.
 * For creating, CreateInvCountOrder runs CreatOrder, which inserts the order with a status row per
 * step, and CreatFstDetails, which builds one first-count line per matching stock row. The order,
 * rule, rule details, stored lines, status rows, tracked fields and status mapping are loaded
 * lazily into instance fields and kept, and the inputs and built lines are shared lists that each
 * step reads, changes and passes on, so the order of steps is part of the logic.
 */
using SCM.WMS7.Service.SkuManage;
#region Using Directives
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;

using Quantum.Applications;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;

using SCM.Contract.ConvertValue.Configration;
using SCM.Contract.WMS7.IService.Inv;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Sku;

using Quantum.FrameWorkCore.Utility;
using Microsoft.EntityFrameworkCore;
using SCM.Contract.Configration.IService;
using Quantum.Framework.WebApp.IService;
using SCM.WMS7.DTO.Enum;
using System.Linq.Expressions;
using Quantum.Framework;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.Service.Loc;
using QueryMethod = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod;

#endregion

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 盘点服务
    /// </summary>
    public partial class InvCountServiceNew
    {
        /// <summary>
        /// 上下文
        /// </summary>
        protected readonly Quantum.Framework.IWmsWorkContext _unity;

        /// <summary>
        /// 增删改查--EF核心类库
        /// </summary>
        protected readonly WMSCrudRepository _crud;

        /// <summary>
        /// 批量或单一数据提交--包装类
        /// </summary>
        protected readonly UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> _unitofWorkWrap;

        /// <summary>
        /// Resolves the repository and the unit of work from the context once, and builds the owner
        /// and rule caches on it. Later reads go through _crud or these caches, and queued writes
        /// go through _unitofWorkWrap.
        /// </summary>
        public InvCountServiceNew(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            _crud = unity.Resolve<WMSCrudRepository>();
            _unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext>>();
            ownerInfo = new CacheOwnerInfo(unity);
            ruleInfo = new CacheRuleInfo(unity);
        }

        #region 共用属性


        /// <summary>
        /// Order id given to SetParam. The counting queries in GenerateHasCountDetialData and
        /// UpdateInvCountStatus filter on it directly, while InvCount is fetched through
        /// releateData after Register.
        /// </summary>
        string _invcountId;

        /// <summary>
        /// Count type given to SetParam. CheckInvCountType accepts only InvCountType.FST or
        /// InvCountType.REC, and the value picks the status mapping in CountProcessStatus and the
        /// tracked fields in CountFields.
        /// </summary>
        string _detailType;

        /// <summary>
        /// 缓存--相关数据
        /// </summary>
        CacheInvCountRelatedData releateData = new CacheInvCountRelatedData();

        /// <summary>
        /// 已捞批次数据--未返回单据中的库存捞取批次库存
        /// </summary>
        List<inv_count_detail> nowDetails = new List<inv_count_detail>();

        /// <summary>
        /// 已捞批次数据--盘点请求的货位库存捞取批次库存
        /// </summary>
        List<SaveInvCountDetailEditDTO> nowInvCountDatas;
        /// <summary>The count line UDF fields (IC_DUDF*) taken over from the page data.</summary>
        private static readonly List<string> udfFields = typeof(SaveInvCountDetailEditDTO).GetProperties().Select(p => p.Name).Where(n => n.StartsWith("IC_DUDF")).ToList();

        /// <summary>
        /// 缓存--货主信息
        /// </summary>
        CacheOwnerInfo ownerInfo;

        /// <summary>
        /// 缓存--库位信息
        /// </summary>
        CacheLocInfo locInfo = new CacheLocInfo();

        /// <summary>
        /// 盘点字段
        /// </summary>
        List<string> countFields = new List<string>();


        /// <summary>
        /// 包装服务
        /// </summary>
        ISkuPackService skuPackService = new SkuPackService();


        /// <summary>
        /// 货品状态
        /// 键：处理状态
        /// 值：货品状态
        /// </summary>
        Dictionary<int, int> processStatus;

        /// <summary>
        /// 缓存--规则
        /// </summary>
        CacheRuleInfo ruleInfo;

        /// <summary>
        /// 货品所属货主
        /// </summary>
        string skuOwnerId;

        /// <summary>
        /// 自动提交数据
        /// </summary>
        bool isAutoCommit = true;


        /// <summary>
        /// 单据--创建
        /// </summary>
        bool isCreate = false;

        /// <summary>
        /// 单据--盘点
        /// </summary>
        inv_count invCount;

        /// <summary>
        /// 修改操作配置
        /// </summary>
        InvCountServiceOptions options;

        /// <summary>
        /// 库存数据--已捞取库存key为Loc+Sku+Lpn+Case
        /// </summary>
        Dictionary<string, List<vinventory>> countedInv;

        /// <summary>
        /// 盘点规则
        /// </summary>
        inv_count_rule countRule;

        /// <summary>
        /// 盘点规则明细
        /// </summary>
        List<inv_count_rule_detail> countRuleDetails;

        /// <summary>
        /// 盘点单据--明细集合
        /// </summary>
        List<inv_count_detail> details;

        /// <summary>
        /// 单据状态
        /// </summary>
        List<inv_count_status> detailStatus;

        #endregion 共用属性


        #region 修改页面--逻辑部分


        /// <summary>
        /// 初始化配置参数
        /// </summary>
        private InvCountServiceOptions Options
        {
            get
            {
                // Falls back to a default InvCountServiceOptions when SetOptions was not called,
                // so IsVerifyInventory and IsUsingAllRule are then read from that default.
                if (options == null)
                {
                    options = new InvCountServiceOptions();
                }
                return options;
            }
        }

        /// <summary>
        /// 设置参数
        /// </summary>
        /// <param name="invcountId"></param>
        /// <param name="countType"></param>
        public void SetParam(string invcountId, string countType = null)
        {
            // Reset runs first so that lines left from an earlier call are dropped. It also clears
            // the status mapping, which depends on the count type, so the mapping is rebuilt for
            // the new _detailType.
            Reset();
            _invcountId = invcountId;
            _detailType = countType;
            // Registers the order id with the related-data cache. InvCount, GetNextLineId and
            // GetProcess all read through releateData afterwards.
            releateData.Register(_invcountId);
        }

        /// <summary>
        /// 管理单据的实体对象
        /// 如果为null则添加实体
        /// </summary>
        public inv_count InvCount
        {
            get
            {
                if (invCount == null)
                {
                    // Loaded from the related-data cache on first use and then kept. CreatOrder
                    // assigns the new order here directly, so after creation this returns it
                    // without a lookup. A null result makes CheckExist throw.
                    invCount = releateData.GetOrder();
                }
                return invCount;
            }
        }

        /// <summary>
        /// 货品所属货主
        /// </summary>
        string SkuOwnerId
        {
            get
            {
                if (string.IsNullOrWhiteSpace(skuOwnerId))
                {
                    // Uses the order's SKU_OWNER_ID when it is set and falls back to OWNER_ID. For
                    // example, an order with OWNER_ID O1 and a blank SKU_OWNER_ID looks SKUs up
                    // under O1 in CheckSku, FullSkuData and GetOverageInv.
                    skuOwnerId = string.IsNullOrWhiteSpace(InvCount.SKU_OWNER_ID) ?
                        InvCount.OWNER_ID : InvCount.SKU_OWNER_ID;
                }
                return skuOwnerId;
            }
        }

        /// <summary>
        /// 使用的盘点规则
        /// </summary>
        inv_count_rule CountRule
        {
            get
            {
                if (countRule == null)
                {
                    // Read through the rule cache by the order's rule id on first use. In the
                    // create path SetRuleDefault fills countRule before any order exists, so this
                    // lookup is skipped there.
                    countRule = ruleInfo.GetCountRule(InvCount.INVCOUNT_RULE_ID);
                }
                return countRule;
            }
        }

        /// <summary>
        /// 使用的盘点规则
        /// </summary>
        List<inv_count_rule_detail> CountRuleDetails
        {
            get
            {
                // The list is looked up again whenever IsEmpty holds for it, so a rule without
                // details is queried on every access instead of being cached.
                if (countRuleDetails.IsEmpty())
                {
                    countRuleDetails = ruleInfo.GetCountRuleDetails(InvCount.INVCOUNT_RULE_ID);
                }
                return countRuleDetails;
            }
        }

        /// <summary>
        /// 所有单据明细
        /// </summary>
        public List<inv_count_detail> Details
        {
            get
            {
                if (details == null)
                {
                    // All stored lines of the order, loaded once. CreatFstDetails replaces this
                    // list with the lines it builds, and FilterByRandomRule narrows that list
                    // before it is inserted.
                    details = _crud.GetByQuery<inv_count_detail>(s => s.INVCOUNT_ID == InvCount.INVCOUNT_ID);
                }
                return details;
            }
        }

        /// <summary>
        /// 单据状态
        /// </summary>
        public List<inv_count_status> Process
        {
            get
            {
                if (detailStatus == null)
                {
                    // Status rows of the order, one per step, loaded once. CreatOrder sets them
                    // through the private setter with the rows from GenerateStatus before they are
                    // inserted.
                    detailStatus = _crud.GetByQuery<inv_count_status>(s => s.ORDER_ID == InvCount.INVCOUNT_ID);
                }
                return detailStatus;
            }
            private set { detailStatus = value; }
        }

        /// <summary>
        /// 页面数据
        /// </summary>
        /// <param name="nowDetails"></param>
        public void SetNowDetails(List<inv_count_detail> nowDetails)
        {
            // Replaces the list of built lines, which the Generate steps append to and the later
            // ExecInvCount steps read. A later SetParam call discards these lines through Reset.
            this.nowDetails = nowDetails;
        }

        /// <summary>
        /// 重置所有数据
        /// </summary>
        private void Reset()
        {
            // Clears only the built lines and the status mapping. The order, rule, rule details,
            // tracked fields and cached stored lines loaded earlier stay on the instance.
            nowDetails = new List<inv_count_detail>();
            processStatus = null;
        }

        /// <summary>
        /// 用户输入盘点单号
        /// 查询数据未查询到抛出异常
        /// </summary>
        void CheckExist()
        {
            // Reading InvCount here triggers the lazy load, so this is where an unknown order id
            // fails, with _invcountId formatted into the message.
            if (InvCount == null)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000095"), _invcountId));
            }
        }

        /// <summary>
        /// 检测盘点类型
        /// </summary>
        void CheckInvCountType()
        {
            // Refuses a blank type or any value other than FST and REC before CountProcessStatus
            // or CountFields can read it. Past this check, any type that is not FST is treated as
            // a recount.
            if (string.IsNullOrWhiteSpace(_detailType)
                || !new List<string>()
                {
                     InvCountType.FST, InvCountType.REC
                }.Contains(_detailType))
            {
                throw new BusinessException(C.R("InvCountServiceNew_00001"));
            }
        }

        /// <summary>
        /// 设置输入数据
        /// </summary>
        /// <param name="datas"></param>
        public void SetInvCountInfo(List<SaveInvCountDetailEditDTO> datas)
        {
            // The list is kept by reference and consumed. The build steps lower its COUNT_QTY and
            // DIFF_QTY values and remove handled entries, so the caller's list changes too.
            this.nowInvCountDatas = datas;
        }

        /// <summary>
        /// 用户输入数据
        /// </summary>
        void CheckInvDatas()
        {
            // Refuses a null or empty input list, so every later step may assume at least one
            // input.
            if (nowInvCountDatas == null || !nowInvCountDatas.Any())
            {
                throw new BusinessException(C.R("InvCountServiceNew_00002"));
            }
        }

        /// <summary>
        /// 检测盘点明细是否都有库位
        /// </summary>
        void CheckInvCountLoc()
        {
            // Every input needs a location. The distinct locations are loaded into locInfo in one
            // call before each one is looked up, and GetOverageInv later relies on this loaded
            // cache for zone and area lookups.
            if (nowInvCountDatas.Any(a => string.IsNullOrWhiteSpace(a.LOC)))
            {
                throw new BusinessException(C.R("InvCountServiceNew_00003"));
            }
            List<string> locIds = nowInvCountDatas.Select(s => s.LOC).Distinct().ToList();
            locInfo.SetLoc(locIds);
            nowInvCountDatas.ForEach(f =>
            {
                //判断该库位是否符合要求
                if (locInfo.GetLoc(f.LOC) == null)
                {
                    throw new BusinessException(C.R("InvCountServiceNew_00004").FormatStr(C.R("LOC")));
                }
            });
        }

        /// <summary>
        /// 用户输入盘点状态
        /// </summary>
        public Dictionary<int, int> CountProcessStatus
        {
            // Maps the generic New, Processing and Complete steps to the first-count or recount
            // statuses. The mapping is built once per Reset, so _detailType must be set before its
            // first use.
            get
            {
                if (processStatus == null)
                {
                    processStatus = new Dictionary<int, int>();
                    //判断是初盘还是复盘
                    if (_detailType == InvCountType.FST)
                    {//初盘
                        processStatus.Add(ProcessStatus.New, InvCountStatus.CReleased);
                        processStatus.Add(ProcessStatus.Processing, InvCountStatus.InCounting);
                        processStatus.Add(ProcessStatus.Complete, InvCountStatus.Counted);
                    }
                    else
                    {//复盘
                        processStatus.Add(ProcessStatus.New, InvCountStatus.RCReleased);
                        processStatus.Add(ProcessStatus.Processing, InvCountStatus.InRecounting);
                        processStatus.Add(ProcessStatus.Complete, InvCountStatus.Recounted);
                    }
                }
                return processStatus;
            }
        }

        /// <summary>
        /// 生成盘点明细
        /// </summary>
        void BuildInvCountDetail()
        {
            // Each step works on the inputs the earlier steps left in nowInvCountDatas and appends
            // lines to nowDetails. The first two steps remove the inputs they use. The last two
            // run only when the rule's IS_WITHOUT_OVERAGE or IS_WITHOUT_OVERAGE_NO_INV flag is Y,
            // and they leave the input list as it is.
            GenerateHasCountDetialData();
            GenerateHasInvCountDetialData();
            GenerateHasLastInvCountDetialData();
            GenerateNotHasInvCountDetialData();
        }

        /// <summary>
        /// 获取盘点单据搜索条件
        /// </summary>
        /// <param name="countDatas"></param>
        /// <returns></returns>
        QueryModel GetCountDetialSearchQueryModel(List<SaveInvCountDetailEditDTO> countDatas,
            List<string> fields = null)
        {
            // Builds one filter for all inputs. Every non-blank string property whose name lacks
            // _QTY, limited to fields when given, gives a condition per input, and the conditions
            // are then grouped per field. Inputs A1/S1 and A2/S2 give LOC in {A1, A2} and SKU in
            // {S1, S2}, which also matches the pair A1/S2. A field that is blank on every input
            // adds no condition.
            List<ConditionItem> searchConditionItems = new List<ConditionItem>();
            PropertyInfo[] itemProperInfos = typeof(SaveInvCountDetailEditDTO).GetProperties();
            if (fields != null && fields.Any())
            {
                itemProperInfos = itemProperInfos.Where(w => fields.Contains(w.Name)).ToArray();
            }
            foreach (var item in countDatas)
            {
                foreach (PropertyInfo p in itemProperInfos.Where(w =>
                        !w.Name.Contains("_QTY") && w.GetValue(item, null) != null
                        && w.PropertyType == typeof(string) && w.GetValue(item, null).ToString().Trim() != string.Empty))
                {
                    //日期范围
                    if (p.Name.Contains("_DATE"))
                    {
                        searchConditionItems.Add(new ConditionItem()
                        {
                            Field = p.Name,
                            Method = QueryMethod.GreaterThanOrEqual,
                            Value = Convert.ToDateTime(p.GetValue(item, null)).ToString("yyyy/MM/dd")
                        });
                        //日期范围为前端传入日期的第二天00:00:00之前，所以后台需加一天
                        searchConditionItems.Add(new ConditionItem()
                        {
                            Field = p.Name,
                            Method = QueryMethod.LessThan,
                            Value = Convert.ToDateTime(p.GetValue(item, null)).AddDays(1).ToString("yyyy/MM/dd")
                        });

                    }
                    else
                    {
                        searchConditionItems.Add(new ConditionItem()
                        {
                            Field = p.Name,
                            Method = QueryMethod.Equal,
                            Value = p.GetValue(item, null).ToString()
                        });
                    }
                }
            }
            QueryModel searchQueryModel = new QueryModel();
            var Quantitatives = searchConditionItems.GroupBy(g => g.Field);
            foreach (var item in Quantitatives)
            {
                //日期范围
                if (item.Key.Contains("_DATE"))
                {
                    searchQueryModel.Items.Add(new ConditionItem()
                    {
                        Field = item.Key,
                        Method = QueryMethod.GreaterThanOrEqual,
                        Value = item.Where(w => w.Method == QueryMethod.GreaterThanOrEqual).Min(m => Convert.ToDateTime(m.Value)).ToString("yyyy/MM/dd")
                    });
                    searchQueryModel.Items.Add(new ConditionItem()
                    {
                        Field = item.Key,
                        Method = QueryMethod.LessThan,
                        Value = item.Where(w => w.Method == QueryMethod.LessThan).Max(m => Convert.ToDateTime(m.Value)).ToString("yyyy/MM/dd")
                    });
                }
                else
                {
                    // Non-date fields become one StdIn condition that holds every input's value,
                    // duplicates included.
                    searchQueryModel.Items.Add(new ConditionItem()
                    {
                        Field = item.Key,
                        Method = QueryMethod.StdIn,
                        Value = item.Select(s => s.Value).ToArray()
                    });
                }
            }
            return searchQueryModel;
        }

        /// <summary>
        /// 盘点明细核查
        /// 盘点明细校验不通过
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        void CheckInvCountError(SaveInvCountDetailEditDTO data)
        {
            // Collects the rejected input's location, SKU, LPN and case labels as message
            // arguments. The method always ends by throwing, so callers use it as a rejection.
            var msg = new List<string>();
            msg.Add("货位：" + data.LOC);
            if (!string.IsNullOrWhiteSpace(data.SKU_ID))
            {
                msg.Add("货品：" + data.SKU_ID);
            }
            if (!string.IsNullOrWhiteSpace(data.LPN_ID))
            {
                msg.Add("托盘：" + data.LPN_ID);
            }
            if (!string.IsNullOrWhiteSpace(data.CASE_ID))
            {
                msg.Add("箱号：" + data.CASE_ID);
            }
            throw new BusinessException(C.R("InvCountServiceNew_00005").FormatStr(msg.ToArray()));
        }

        /// <summary>
        /// 建立盘点明细--没有盘点明细数据，但是有库存: each counted input left after GenerateHasCountDetialData is
        /// matched against the owner's stock (vinventory_std) by its SKU, location, LPN, case and the tracked count
        /// fields; the stock rows found become added count lines (IS_ADD, IS_WITHOUT_OVERAGE, as the later steps make
        /// theirs) with their book quantity, the counted quantity spread over them in lot order and what is left put
        /// on the last one. Inputs that match no stock stay for the next steps.
        /// </summary>
        void GenerateHasInvCountDetialData()
        {
            if (!nowInvCountDatas.Any())
            {
                return;
            }
            // Drops the tracked fields that vinventory_std lacks, so the stock query filters only
            // on columns the view has.
            List<string> fields = CountFields.Union(new[] { "SKU_ID", "LPN_ID", "CASE_ID" })
                .Where(w => typeof(vinventory_std).GetProperty(w) != null).ToList();
            var handledDatas = new List<SaveInvCountDetailEditDTO>();
            var details = new List<inv_count_detail>();
            foreach (var data in nowInvCountDatas)
            {
                QueryModel searchQueryModel = GetCountDetialSearchQueryModel(new List<SaveInvCountDetailEditDTO> { data }, fields);
                // Takes stock of the order's owner with a positive book quantity, sorted by lot so
                // that the counted quantity is spread over the lowest lots first.
                List<vinventory_std> invDatas = _crud.GetQueryableByQuery<vinventory_std>(q => q.OWNER_ID == InvCount.OWNER_ID && q.INV_QTY > decimal.Zero, false)
                    .Where(searchQueryModel).OrderBy(o => o.LOT).ToList();
                if (!invDatas.Any())
                {
                    continue;
                }
                //实盘数量：差异数量不为0时为账面数量加差异数量
                decimal countQty = data.DIFF_QTY != decimal.Zero ? Math.Max(invDatas.Sum(s => s.INV_QTY) + data.DIFF_QTY, decimal.Zero) : data.COUNT_QTY;
                for (int i = 0; i < invDatas.Count; i++)
                {
                    var inv = invDatas[i];
                    inv_count_detail detail = WmsAutoMapper.Mapper.Map<SaveInvCountDetailEditDTO, inv_count_detail>(data);
                    // Extend receives the stock row, with the tracked fields plus SKU, lot, key
                    // lot, LPN, case and pack as its field list.
                    SCM.WMS7.DTO.AutoMapper.Extend(detail, inv, null, false, null, CountFields.Union(new[] { "SKU_ID", "LOT", "KEY_LOT", "LPN_ID", "CASE_ID", "PACK_ID" }).ToArray());
                    // Line numbers come from the related-data cache rather than from GetMaxLineId.
                    detail.LINE_ID = releateData.GetNextLineId();
                    detail.IS_ADD = YNStatus.Y;
                    detail.IS_WITHOUT_OVERAGE = YNStatus.Y;
                    detail.INVCOUNT_STATUS_SC = CountProcessStatus[ProcessStatus.Complete];
                    detail.INV_QTY = inv.INV_QTY;
                    detail.ORIGINAL_INV_QTY = inv.INV_QTY;
                    detail.AVAILABLE_QTY = inv.AVAILABLE_QTY;
                    // Every row but the last takes at most its own book quantity, and the last row
                    // takes what is left. Rows of 5 and 3 with 10 counted give 5 (diff 0) and 5
                    // (diff +2); with 4 counted they give 4 (diff -1) and 0 (diff -3).
                    detail.COUNT_QTY = i == invDatas.Count - 1 ? countQty : Math.Min(countQty, inv.INV_QTY);
                    countQty -= detail.COUNT_QTY.GetValueOrDefault();
                    detail.DIFF_QTY = detail.COUNT_QTY - detail.INV_QTY;
                    details.Add(detail);
                }
                // An input counts as handled only when stock was found for it. Inputs without
                // stock stay for the later steps.
                handledDatas.Add(data);
            }
            if (!details.Any())
            {
                return;
            }
            //检测单据货品是否合格
            CheckSku(handledDatas);
            //填充货品信息
            FullSkuData(details);
            // CheckSku runs on the handled inputs before FullSkuData, because FullSkuData reads
            // the SKUs that CheckSku registered in ownerInfo. FullSkuData then sets owner, SKU
            // owner, name, pack and unit on each new line from the SKU master.
            nowDetails.AddRange(details);
            // Handled inputs are removed through handledDatas, so only inputs without matching
            // stock remain.
            nowInvCountDatas.RemoveAll(r => handledDatas.Contains(r));
        }

        /// <summary>
        /// The first-count lines of one rule-made input line: the stock of its owner's SKU (vinventory) that its
        /// location, LPN, case and the fields the rule tracks for the first count (upFields) select, where the input
        /// gives them; a line per stock row with that row's lot, location, LPN, case and book quantity, numbered on
        /// from lineId. No stock, or with IsVerifyInventory a book quantity other than the input's, is refused
        /// (CheckInventory).
        /// </summary>
        List<inv_count_detail> GenerateDetailsByInv(inv_count_detail detail, List<string> upFields, ref decimal lineId)
        {
            // Conditions come from LOC, LPN_ID, CASE_ID and the rule's first-count fields. Each is
            // used only when both inv_count_detail and vinventory have the property and the input
            // line holds a non-blank value, so a line with only a SKU takes all of its owner's
            // stock of that SKU.
            QueryModel searchQueryModel = new QueryModel();
            foreach (var field in new[] { "LOC", "LPN_ID", "CASE_ID" }.Union(upFields))
            {
                var property = typeof(inv_count_detail).GetProperty(field);
                if (property == null || typeof(vinventory).GetProperty(field) == null)
                {
                    continue;
                }
                var value = property.GetValue(detail, null);
                if (value == null || value.ToString().Trim() == string.Empty)
                {
                    continue;
                }
                searchQueryModel.Items.Add(new ConditionItem() { Field = field, Method = QueryMethod.Equal, Value = value });
            }
            // Filters stock by the line's owner and SKU with a positive book quantity, sorted by
            // location and then lot, which fixes the order in which line numbers are handed out.
            List<vinventory> invs = _crud.GetQueryableByQuery<vinventory>(q => q.OWNER_ID == detail.OWNER_ID && q.SKU_ID == detail.SKU_ID && q.INV_QTY > decimal.Zero, false)
                .Where(searchQueryModel).OrderBy(o => o.LOC).ThenBy(o => o.LOT).ToList();
            // Runs before any line is built, so missing stock or a failed quantity check rejects
            // the whole input.
            CheckInventory(invs, detail);
            var details = new List<inv_count_detail>();
            foreach (var inv in invs)
            {
                // Each new line starts as a fresh copy of the input line, so lines built from
                // different stock rows do not share one object.
                var line = detail.MapData<inv_count_detail, inv_count_detail>(new inv_count_detail(), NotNullUpdate: false);
                SCM.WMS7.DTO.AutoMapper.Extend(line, inv, null, false, null, new[] { "LOT", "KEY_LOT", "LOC", "LPN_ID", "CASE_ID", "SKU_OWNER_ID" }.Union(upFields).ToArray());
                line.INV_QTY = inv.INV_QTY;
                line.ORIGINAL_INV_QTY = inv.INV_QTY;
                line.AVAILABLE_QTY = inv.AVAILABLE_QTY;
                line.LINE_ID = lineId++;
                SetDeviceTaskRelated(line);
                CommonMethod.AutoFillModelData(line, _unity);
                details.Add(line);
            }
            return details;
        }

        /// <summary>
        /// Narrows the built lines by the count's random rule (INV_RANDOM_COUNT_RULE_ID) through the random count
        /// processor, as InvInfoService.GenFirstCountDetail does; without a rule every line stays.
        /// </summary>
        void FilterByRandomRule()
        {
            if (string.IsNullOrEmpty(InvCount.INV_RANDOM_COUNT_RULE_ID))
            {
                return;
            }
            var processor = _unity.Resolve<SCM.WMS7.Service.Common.InvCount.Random.RandomInvCountProcessor>();
            processor.Init(InvCount.INV_RANDOM_COUNT_RULE_ID);
            // The filtered result replaces details, which CreatFstDetails inserts, so this must
            // run after every input has been turned into lines.
            details = processor.Filter(details);
        }

        /// <summary>
        /// 建立盘点明细--有盘点明细数据
        /// </summary>
        void GenerateHasCountDetialData()
        {
            //根据页面数据生成搜索条件
            QueryModel searchQueryModel = GetCountDetialSearchQueryModel(this.nowInvCountDatas);
            //盘点状态
            List<int> status = CountProcessStatus.Where(
                w => w.Key != ProcessStatus.Complete).Select(s => s.Value).ToList();
            // Lines still in CommonStatus.New may also take quantities, besides the new and
            // in-progress statuses of the current count type. Lines already in the complete status
            // never take quantities.
            status.Add(CommonStatus.New);

            #region 搜索单据明细
            //单据中所有的盘点明细
            List<inv_count_detail> details = _crud.GetQueryableByQuery<inv_count_detail>(q => q.INVCOUNT_ID == _invcountId,false)
                                                    .Where(searchQueryModel).ToList();
            #endregion 搜索单据明细

            //遍历单据明细参数
            for (int i = 0; i < nowInvCountDatas.Count; i++)
            {
                var data = nowInvCountDatas[i];
                //获取所有符合的盘点单据明细
                SearchParameters dataConditions = new SearchParameters();
                // Turns the input's own fields into a filter and applies it in memory to the lines
                // fetched with the combined filter. This narrows the cross matches the combined
                // query allows down to this one input.
                CommonMethod.GetSqlWhereByModel<SaveInvCountDetailEditDTO, inv_count_detail>(dataConditions, data, "", false, false, false, true, null, false);
                List<inv_count_detail> broughtDetails = details.AsQueryable().Where(dataConditions.QueryModel).ToList();
                // An input that matches no stored line is left untouched here. One that matches
                // only lines with nothing left uncounted, or with another status, is rejected.
                if (broughtDetails.Any())
                {
                    #region 查询符合条件的未盘点单据明细

                    //符合条件的未盘点单据
                    broughtDetails = broughtDetails.Where(
                        //实盘与账面相等为已盘点
                        w => (w.INV_QTY - w.COUNT_QTY.GetValueOrDefault()) > decimal.Zero
                        //新建或者已下发
                        && status.Contains(w.INVCOUNT_STATUS_SC)).ToList();

                    // CheckInvCountError always throws, so the loop never goes on with an empty
                    // match list.
                    if (!broughtDetails.Any())
                    {
                        //盘点明细不正确
                        CheckInvCountError(data);
                    }
                    #endregion 查询符合条件的未盘点单据明细
                    // Lines that took part of this input's quantity, in match order. Any remainder
                    // after the loop goes onto the last of them.
                    List<inv_count_detail> nowDetail = new List<inv_count_detail>();
                    foreach (var item in broughtDetails)
                    {
                        //根据盘点明细，匹配到的盘点数量--盘点明细数量
                        decimal nowCountQty = CommonMethod.GetDecReduce(item.INV_QTY, item.COUNT_QTY);
                        //如果差异数量不为0
                        if (data.DIFF_QTY != decimal.Zero)
                        {
                            //如果差异数量小于0
                            if (data.DIFF_QTY < decimal.Zero)
                            {
                                //如果未盘点数量大于差异数量
                                if (nowCountQty > Math.Abs(data.DIFF_QTY))
                                {
                                    //盘点数量-差异数量
                                    nowCountQty += data.DIFF_QTY;
                                    //设置盘点数量
                                    item.COUNT_QTY = nowCountQty;
                                    //设置差异数量0
                                    data.DIFF_QTY = decimal.Zero;
                                }
                                else
                                {
                                    //设置差异数量= 差异数量+未盘点数量
                                    data.DIFF_QTY += nowCountQty;
                                    //盘点数量置零
                                    item.COUNT_QTY = 0;
                                }
                            }
                            // A negative difference is used up line by line. With nowCountQty 10
                            // and DIFF_QTY -3 the line gets COUNT_QTY 7 and the difference becomes
                            // 0; with -12 the line gets 0 and -2 carries on. A positive difference
                            // changes no line here. The input's IC_DUDF fields are copied onto
                            // each touched line.
                            SCM.WMS7.DTO.AutoMapper.Extend(item, data, null, false, null, udfFields.ToArray());
                            nowDetail.Add(item);
                            //未分配数量小于等于0
                            if (data.DIFF_QTY == decimal.Zero)
                            {
                                break;
                            }
                        }
                        else
                        {
                            //未分配数量大于实盘数量
                            if (nowCountQty > data.COUNT_QTY)
                            {
                                // The input fits in this line's uncounted part, so the line takes
                                // all of it and the input drops to zero.
                                item.COUNT_QTY = CommonMethod.GetDecPlus(item.COUNT_QTY, data.COUNT_QTY);
                                data.COUNT_QTY = decimal.Zero;
                            }
                            else
                            {
                                // The line is filled up to its uncounted part and the rest moves
                                // on. With uncounted parts 4 and 6 and 12 counted, the lines take
                                // 4 and 6 and 2 is left over.
                                item.COUNT_QTY = CommonMethod.GetDecPlus(item.COUNT_QTY, nowCountQty);
                                data.COUNT_QTY -= nowCountQty;
                            }
                            SCM.WMS7.DTO.AutoMapper.Extend(item, data, null, false, null, udfFields.ToArray());
                            nowDetail.Add(item);
                            //未分配数量小于等于0
                            if (data.COUNT_QTY <= decimal.Zero)
                            {
                                break;
                            }
                        }
                    }
                    //如果还有实盘数量
                    if (data.COUNT_QTY > decimal.Zero)
                    {
                        //额外盘盈就要加数量,在最后一行加上差异数量
                        nowDetail.Last().COUNT_QTY += data.COUNT_QTY;
                        // Counted quantity left after every matched line was filled goes onto the
                        // last matched line as overage, so in the example above the second line
                        // takes 6 plus 2.
                        data.COUNT_QTY = decimal.Zero;
                        data.DIFF_QTY = decimal.Zero;
                    }
                    //如果还有差异数量
                    if (data.DIFF_QTY > decimal.Zero)
                    {
                        //额外盘盈就要加数量,在最后一行加上差异数量
                        nowDetail.Last().COUNT_QTY += data.DIFF_QTY;
                        // A positive difference was never spent in the loop, so all of it lands on
                        // the last matched line.
                        data.COUNT_QTY = decimal.Zero;
                        data.DIFF_QTY = decimal.Zero;
                    }
                    //若是初盘时，所选的单据明细集合中账面库存大于盘点库存，则该盘点明细为负数，此处应置0
                    if (data.DIFF_QTY < decimal.Zero)
                    {
                        // A shortage larger than the uncounted quantity of all matched lines is
                        // dropped here rather than carried on.
                        data.DIFF_QTY = decimal.Zero;
                    }
                    // The matched stored lines are added as they are. If two inputs match the same
                    // line, it is added twice and CheckNowDetailsRepeat rejects the run by its
                    // duplicate LINE_ID.
                    this.nowDetails.AddRange(nowDetail);
                    //检查盘点明细中是否重复了
                    CheckNowDetailsRepeat();
                }
            }
            // Removes every input whose COUNT_QTY or DIFF_QTY is zero at this point, matched or
            // not. Only inputs with both values nonzero go on to the stock-based steps.
            nowInvCountDatas.RemoveAll(r => r.COUNT_QTY == decimal.Zero || r.DIFF_QTY == decimal.Zero);
        }

        /// <summary>
        /// 检查盘点明细中是否重复了
        /// </summary>
        private void CheckNowDetailsRepeat()
        {
            // Groups all built lines by LINE_ID and lists each id seen more than once in the
            // message; lines numbered 3, 3 and 7 report 3.
            var groupNowDetails = nowDetails.GroupBy(g => g.LINE_ID);
            if (groupNowDetails.Any(a => a.Count() > 1))
            {
                throw new BusinessException(C.R("InvCountServiceNew_00006")
                    .FormatStr(string.Join(",", groupNowDetails.Where(w => w.Count() > 1).Select(s => s.Key).ToArray())));
            }
        }

        /// <summary>
        /// 获取当前有的字段
        /// </summary>
        List<string> CountFields
        {
            get
            {
                // Starts with LOC and adds the rule-detail fields flagged for first-count or
                // recount tracking. If the rule tracks LOT for first counts, FST gives LOC and
                // LOT. The list is filled once and Reset does not clear it, so it follows the
                // count type of its first use.
                if (countFields == null || !countFields.Any())
                {
                    //加载库位
                    countFields.Add("LOC");
                    //判断是初盘还是复盘
                    if (_detailType == InvCountType.FST)
                    {//初盘
                        countFields.AddRange(CountRuleDetails.Where(w => w.IS_FST_COUNT_TRACKING == YNStatus.Y).Select(s => s.FIELD_ID));
                    }
                    else
                    {//复盘
                        countFields.AddRange(CountRuleDetails.Where(w => w.IS_REC_COUNT_TRACKING == YNStatus.Y).Select(s => s.FIELD_ID));
                    }
                }
                return countFields;
            }
        }

        /// <summary>
        /// 建立盘点明细--没有盘点明细数据，但是有Lot【不捞取盈亏的批次】
        /// </summary>
        void GenerateHasLastInvCountDetialData()
        {
            // Runs only while inputs remain and the rule's IS_WITHOUT_OVERAGE is Y.
            if (!nowInvCountDatas.Any() || CountRule.IS_WITHOUT_OVERAGE != YNStatus.Y)
            {
                return;
            }
            // The property names of SkuLotAttributeDTO limit the combined filter to lot
            // attributes.
            List<string> lotFields = typeof(SkuLotAttributeDTO).GetProperties().Select(s => s.Name).ToList();
            //根据页面数据生成搜索条件
            QueryModel searchQueryModel = GetCountDetialSearchQueryModel(this.nowInvCountDatas, lotFields);
            List<vinventory_std> invDatas = new List<vinventory_std>();
            // Finds the lots of the owner's stock that match those attributes. When any are found,
            // every stock row of those lots is loaded, and that second query has no owner or
            // quantity filter.
            var lotIds = _crud.GetQueryableByQuery<vinventory_std>(q => q.OWNER_ID == InvCount.OWNER_ID).Where(searchQueryModel).Select(s => s.LOT).ToList();
            if (lotIds != null && lotIds.Any())
            {
                invDatas = _crud.GetQueryableByQuery<vinventory_std>(q => lotIds.Contains(q.LOT)).ToList();
            }
            else
            {
                // With no matching lot, the filter is cut down to OWNER_ID and SKU_ID, so any
                // stock of the inputs' SKUs under the owner becomes a candidate.
                lotFields = new List<string>()
                {
                    "OWNER_ID",
                    "SKU_ID"
                };
                searchQueryModel.Items.RemoveAll(r => !lotFields.Contains(r.Field));
                invDatas = _crud.GetQueryableByQuery<vinventory_std>(q => q.OWNER_ID == InvCount.OWNER_ID).Where(searchQueryModel).ToList();
            }



            // With no candidate stock, no line is made and the inputs stay in place.
            if (invDatas == null || !invDatas.Any())
            {//库内无库存
                return;
            }
            //检测单据货品是否合格
            CheckSku(nowInvCountDatas);
            //盘点货品
            List<string> skuIds = nowInvCountDatas.Select(s => s.SKU_ID).Distinct().ToList();
            // CheckSku also loads the SKU rules, which AddCountDiffRule and GetOverageInv read to
            // find each SKU's difference rule.
            ruleInfo.AddCountDiffRule(ownerInfo.GetSkuRules(SkuOwnerId, skuIds.ToArray())
                .Select(s => s.INVCOUNT_DIFFER_RULE_ID).Distinct().RemoveNull().ToArray());
            foreach (var data in nowInvCountDatas)
            {
                // Narrows the candidates in memory to this input's SKU and, when given, its LPN
                // and case.
                QueryModel searchDataModel = new QueryModel();
                //设置查询的货品批次
                searchDataModel.Items.Add(new ConditionItem()
                {
                    Field = nameof(inv_count_detail.SKU_ID),
                    Value = data.SKU_ID,
                    Method = QueryMethod.Equal
                });
                if (!string.IsNullOrWhiteSpace(data.LPN_ID))
                {
                    searchDataModel.Items.Add(new ConditionItem()
                    {
                        Field = nameof(inv_count_detail.LPN_ID),
                        Value = data.LPN_ID,
                        Method = QueryMethod.Equal
                    });
                }
                if (!string.IsNullOrWhiteSpace(data.CASE_ID))
                {
                    searchDataModel.Items.Add(new ConditionItem()
                    {
                        Field = nameof(inv_count_detail.CASE_ID),
                        Value = data.CASE_ID,
                        Method = QueryMethod.Equal
                    });
                }
                List<vinventory_std> overageInvs = invDatas.AsQueryable<vinventory_std>().Where(searchDataModel).ToList();
                // When GetOverageInv returns null, no line is made for this input.
                vinventory_std overageInv = GetOverageInv(overageInvs, data);
                if (overageInv != null)
                {
                    inv_count_detail detail = WmsAutoMapper.Mapper.Map<SaveInvCountDetailEditDTO, inv_count_detail>(data);
                    detail.LINE_ID = releateData.GetNextLineId();
                    detail.IS_ADD = YNStatus.Y;
                    detail.IS_WITHOUT_OVERAGE = YNStatus.Y;
                    detail.INVCOUNT_STATUS_SC = CountProcessStatus[ProcessStatus.Complete];
                    // Available quantity of the chosen row, with null read as 0.
                    decimal invQty = overageInv.AVAILABLE_QTY ?? decimal.Zero;
                    //若库存大于盘点数，则此次盘点盘亏只需要盘盘点数
                    if (invQty > data.COUNT_QTY)
                    {
                        // The split first takes up to the available quantity and then adds the
                        // rest, so the line always ends with COUNT_QTY and DIFF_QTY both equal to
                        // the input's full count. Available 3 with 5 counted gives 3, then 3 plus
                        // 2, so 5 and 5.
                        detail.COUNT_QTY = data.COUNT_QTY;
                        data.COUNT_QTY = decimal.Zero;
                    }
                    else
                    {
                        detail.COUNT_QTY = invQty;
                        data.COUNT_QTY -= invQty;
                    }
                    detail.DIFF_QTY = detail.COUNT_QTY;
                    // Extend receives the chosen stock row, with the tracked fields as its field
                    // list.
                    SCM.WMS7.DTO.AutoMapper.Extend(detail, overageInv, null, false, null, CountFields.ToArray());
                    //如果存在剩余，则盈亏单需要把剩下的部分也加上
                    if (data.COUNT_QTY > decimal.Zero)
                    {
                        detail.COUNT_QTY += data.COUNT_QTY;
                        detail.DIFF_QTY += data.COUNT_QTY;
                        data.COUNT_QTY = decimal.Zero;
                    }
                    // The input's count is now zero, but the input itself stays in
                    // nowInvCountDatas.
                    nowDetails.Add(detail);
                }
            }
        }


        /// <summary>
        /// 盘点单据中在当前盘点区域的一条库存
        /// </summary>
        /// <param name="invDatas"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        vinventory_std GetOverageInv(List<vinventory_std> invDatas, SaveInvCountDetailEditDTO data)
        {
            // Without a difference rule, the row with the highest LOT among all candidates is
            // taken and no dimension filter applies.
            bool isListEarliestBatch = true;
            bool isFullMatch = false;
            vinventory_std invData = null;
            QueryModel query = new QueryModel();
            // GetSkuRule relies on the SKU rules that CheckSku loaded for this owner.
            var diffRule = ruleInfo.GetCountDiffRule(ownerInfo.GetSkuRule(
                SkuOwnerId, data.SKU_ID).INVCOUNT_DIFFER_RULE_ID);
            if (diffRule != null)
            {
                // IS_OVERAGE_EARLIEST Y selects ascending lot order, so the lowest LOT is taken;
                // any other value takes the highest.
                isListEarliestBatch = diffRule.IS_OVERAGE_EARLIEST != YNStatus.Y;
                isFullMatch = diffRule.IS_OVERAGE_EXACT_MATCH == YNStatus.Y;

                OverageLotMatchDimension type = OverageLotMatchDimension.LOCATION;
                int seletedType = 0;
                // The dimension is stored as an integer code. Blank or non-numeric text keeps
                // LOCATION.
                if (!string.IsNullOrEmpty(diffRule.OVERAGE_LOT_MATCH_DIMENSION) && int.TryParse(diffRule.OVERAGE_LOT_MATCH_DIMENSION, out seletedType))
                {
                    type = (OverageLotMatchDimension)seletedType;
                }
                // LOCATION matches the input's location, ZONE matches that location's zone, and
                // COUNT_AREA matches every zone of the area that location's zone belongs to.
                switch (type)
                {
                    case OverageLotMatchDimension.LOCATION:
                        query.Items.Add(new ConditionItem()
                        {
                            Field = "LOC",
                            Method = QueryMethod.Equal,
                            Value = data.LOC
                        });
                        break;
                    case OverageLotMatchDimension.ZONE:
                        var zoneId = locInfo.GetLoc(data.LOC).ZONE_ID;
                        query.Items.Add(new ConditionItem()
                        {
                            Field = "ZONE_ID",
                            Method = QueryMethod.Equal,
                            Value = zoneId
                        });
                        break;
                    case OverageLotMatchDimension.COUNT_AREA:
                        //获取同一盘点区域的库位ID
                        string[] zoneIds = locInfo.GetVAreaDetails(locInfo.GetVAreaDetail(
                            locInfo.GetLoc(data.LOC).ZONE_ID).AREA_ID)
                            .Select(s => s.ZONE_ID).ToArray();
                        query.Items.Add(new ConditionItem()
                        {
                            Field = "ZONE_ID",
                            Method = QueryMethod.StdIn,
                            Value = zoneIds
                        });
                        break;
                    default:
                        break;
                }
            }
            // The dimension filter is applied only when IS_OVERAGE_EXACT_MATCH is Y; otherwise it
            // is built but not used.
            if (isFullMatch)
            {//匹配批次属性
                invDatas = invDatas.AsQueryable().Where(query).ToList();
            }
            if (isListEarliestBatch)
            {
                // FirstOrDefault yields null when there is no candidate, which the caller treats
                // as no overage line.
                invData = invDatas.AsQueryable().OrderByDescending(n => n.LOT).FirstOrDefault();
            }
            else
            {
                invData = invDatas.AsQueryable().OrderBy(n => n.LOT).FirstOrDefault();
            }
            return invData;
        }

        /// <summary>
        /// 建立盘点明细--没有已盘点明细
        /// 提示：能否创建额外盈
        /// </summary>
        void GenerateNotHasInvCountDetialData()
        {
            // Runs only while inputs remain and the rule's IS_WITHOUT_OVERAGE_NO_INV is Y.
            if (!nowInvCountDatas.Any() || CountRule.IS_WITHOUT_OVERAGE_NO_INV != YNStatus.Y)
            {
                return;
            }
            // Checked over the whole list before anything is built, so one blank SKU rejects every
            // input.
            if (nowInvCountDatas.Any(a => string.IsNullOrWhiteSpace(a.SKU_ID)))
            {
                throw new BusinessException(C.R("InvCountServiceNew_00007"));
            }
            //检测单据货品是否合格
            CheckSku(nowInvCountDatas);
            var details = new List<inv_count_detail>();
            foreach (var data in nowInvCountDatas)
            {
                inv_count_detail detail = WmsAutoMapper.Mapper.Map<SaveInvCountDetailEditDTO, inv_count_detail>(data);
                detail.LINE_ID = releateData.GetNextLineId();
                detail.IS_ADD = "Y";
                detail.IS_WITHOUT_OVERAGE = "Y";
                // A positive DIFF_QTY is taken as the counted quantity; otherwise COUNT_QTY is
                // used. DIFF_QTY 4 gives 4 and 4, while DIFF_QTY -2 with COUNT_QTY 6 gives 6 and
                // 6.
                detail.COUNT_QTY = detail.DIFF_QTY > decimal.Zero ? detail.DIFF_QTY : detail.COUNT_QTY;
                detail.DIFF_QTY = detail.COUNT_QTY;
                detail.INVCOUNT_STATUS_SC = CountProcessStatus[ProcessStatus.Complete];
                details.Add(detail);
            }
            //填充货品信息
            FullSkuData(details);
            // The inputs stay in nowInvCountDatas after this step.
            nowDetails.AddRange(details);
        }

        /// <summary>
        /// 检测单据货品是否合格
        /// </summary>
        /// <param name="datas"></param>
        void CheckSku(List<SaveInvCountDetailEditDTO> datas)
        {
            List<string> skuIds = datas.Select(s => s.SKU_ID).Distinct().ToList();
            // Registers the SKUs and their rules for the SKU owner in one batch before the
            // per-input check. The first unknown SKU stops the run.
            ownerInfo.AddSkus(SkuOwnerId, skuIds.ToArray());
            ownerInfo.AddSkuRules(SkuOwnerId, skuIds.ToArray());
            datas.ForEach(f =>
            {
                if (ownerInfo.GetSku(SkuOwnerId, f.SKU_ID) == null)
                {//请求成功后，有些货品检测失败。
                    throw new BusinessException(C.R("InvCountServiceNew_00008")
                        .FormatStr(C.R("OWNER_ID"), SkuOwnerId, C.R("SKU_ID"), f.SKU_ID));
                }
            });
        }

        /// <summary>
        /// 完善货品信息
        /// </summary>
        /// <param name="datas"></param>
        void FullSkuData(List<inv_count_detail> datas)
        {
            List<string> skuIds = datas.Select(s => s.SKU_ID).Distinct().ToList();
            //货品所有的包装ID
            var skuDatas = ownerInfo.GetSkus(SkuOwnerId, skuIds.ToArray());
            // Registers the pack ids of these SKUs before the loop, so that Init can switch
            // between them for each line.
            skuPackService.Register2(skuDatas.Select(s => s.PACK_ID).Distinct().ToList());
            datas.ForEach(f =>
            {
                decimal qty = 1;
                // Owner and SKU owner are overwritten from the order even when the line carried
                // other values.
                f.OWNER_ID = InvCount.OWNER_ID;
                f.SKU_OWNER_ID = SkuOwnerId;
                var sku = ownerInfo.GetSku(SkuOwnerId, f.SKU_ID);
                f.SKU_NAME = sku.SKU_NAME;
                f.PACK_ID = sku.PACK_ID;
                skuPackService.Init(sku.PACK_ID);
                f.UOM_ID = skuPackService.EAPack.UOM_ID;
                f.EA_UOM_ID = skuPackService.EAPack.UOM_ID;
                // Uses the each-level pack quantity, or 1 when that quantity is missing, zero or
                // negative.
                f.PACK_QTY = skuPackService.EAPack.PACK_QTY > decimal.Zero ?
                skuPackService.EAPack.PACK_QTY.GetValueOrDefault() : qty;
            });
        }

        /// <summary>
        /// 检查盘点单据中还未捞取过库存的sku是否会出现在冻结、待上架等不能盘点的状态中
        /// </summary>
        void CheckSkuValidInRule()
        {
            // With no blocked life cycles configured, no check is made.
            if (string.IsNullOrEmpty(CountRule.LIEF_CYCLE_NO_COUNTED))
            {
                return;
            }
            if (nowDetails == null || nowDetails.Count == 0)
            {
                return;
            }
            var skuIds = nowDetails.Select(n => n.SKU_ID).Distinct().ToList();
            ownerInfo.AddSkus(SkuOwnerId, skuIds.ToArray());
            var lifeCyleDic = ConvertValueRegister.ResolveConvertValue<IPrivateSysCodeConvert>().GetConvertDictionary("LifeCycleType");
            foreach (var skuId in skuIds)
            {
                var sku = ownerInfo.GetSku(SkuOwnerId, skuId);
                // LIEF_CYCLE_NO_COUNTED is a comma list whose entries are compared exactly,
                // without trimming. With "A,B", a SKU whose LIEF_CYCLE is B is refused, named
                // through the LifeCycleType dictionary when the code is there.
                if (!string.IsNullOrEmpty(sku.LIEF_CYCLE) && CountRule.LIEF_CYCLE_NO_COUNTED.Split(',').Contains(sku.LIEF_CYCLE))
                {
                    throw new BusinessException(
                        string.Format(C.R("InvInfoService_000490"), skuId, C.R("LIEF_CYCLE"),
                        (lifeCyleDic.ContainsKey(sku.LIEF_CYCLE) ? lifeCyleDic[sku.LIEF_CYCLE] : sku.LIEF_CYCLE)), "INVCOUNT000001");
                }
            }
        }

        /// <summary>
        /// 检查是否还有已保存的数据
        /// </summary>
        void CheckNowCountDatas()
        {
            // Any input still left in nowInvCountDatas after BuildInvCountDetail refuses the whole
            // run.
            if ((nowInvCountDatas != null && nowInvCountDatas.Any()))
            {
                throw new BusinessException(C.R("InvCountServiceNew_00009"));
            }
        }

        /// <summary>
        /// 执行盘点
        /// </summary>
        public void ExecInvCount()
        {
            // The order, the type, the inputs and every location are checked before any line is
            // built. The later checks then read the lines that BuildInvCountDetail produced.
            CheckExist();
            CheckInvCountType();
            CheckInvDatas();
            CheckInvCountLoc();
            BuildInvCountDetail();
            CheckNowCountDatas();
            CheckSkuValidInRule();
            CheckInvCountLoss();
            // Quantities and statuses are set before SetOthreInfo derives case counts from
            // COUNT_QTY and DIFF_QTY, and before UpdateInvCountStatus reads the line statuses.
            InvCountAllocationQty();
            SetOthreInfo();
            SaveInvCountDetail();
            UpdateInvCountStatus();
            // Commit is the last step, after the line inserts and the order update have been
            // queued.
            _unitofWorkWrap.Commit();
        }

        /// <summary>
        /// 保存明细
        /// </summary>
		void SaveInvCountDetail()
        {
            // Only the lines built by the add steps carry IS_WITHOUT_OVERAGE Y and are inserted
            // here. Stored lines matched in GenerateHasCountDetialData are not inserted.
            var insertDatas = nowDetails.Where(w => w.IS_WITHOUT_OVERAGE == YNStatus.Y).ToList();
            if (insertDatas.Any())
            {
                _unitofWorkWrap.Insert<inv_count_detail>(insertDatas);
            }
        }

        /// <summary>
        /// 校验盘亏数量
        /// 存在盘亏数大于库存的情况
        /// </summary>
        void CheckInvCountLoss()
        {
            // For matched stored lines, the count may not fall below the unavailable quantity,
            // INV_QTY minus AVAILABLE_QTY; book 10 with 6 available needs a count of at least 4. A
            // null in the comparison makes it false, so such lines pass.
            var errorRow = nowDetails.FirstOrDefault(n => n.IS_WITHOUT_OVERAGE != YNStatus.Y
            && n.COUNT_QTY < (n.INV_QTY - n.AVAILABLE_QTY));
            if (errorRow != null)
            {
                throw new BusinessException(string.Format(C.R("InvInfoService_000679"), errorRow.COUNT_QTY,
                    (errorRow.INV_QTY - errorRow.AVAILABLE_QTY)));
            }
        }

        /// <summary>
        /// 分配数量
        /// </summary>
        void InvCountAllocationQty()
        {
            // isAddUpQty holds only when the rule is neither a single count nor an add-up count.
            bool isAddUpQty = CountRule.IS_SINGLE_COUNT == YNStatus.N
                            && CountRule.IS_ADDUP_COUNT_QTY == YNStatus.N;
            foreach (var item in nowDetails)
            {
                if (item.IS_WITHOUT_OVERAGE != YNStatus.Y)
                {
                    if (isAddUpQty)
                    {
                        // In that mode the difference is recomputed from the count and the line
                        // completes at once; COUNT_QTY 7 on INV_QTY 10 gives DIFF_QTY -3 and
                        // IS_DIFF Y.
                        item.DIFF_QTY = item.COUNT_QTY - item.INV_QTY;
                        item.IS_DIFF = item.DIFF_QTY == decimal.Zero ? YNStatus.N : YNStatus.Y;
                        item.INVCOUNT_STATUS_SC = CountProcessStatus[ProcessStatus.Complete];
                    }
                    else
                    {
                        // Otherwise a line completes only when its count reaches book plus
                        // difference. INV_QTY 10, DIFF_QTY 0 and COUNT_QTY 7 stays in processing,
                        // COUNT_QTY 10 completes, and a null in the sum or count leaves the line
                        // in processing.
                        item.INVCOUNT_STATUS_SC = item.INV_QTY + item.DIFF_QTY <= item.COUNT_QTY
                                              ? CountProcessStatus[ProcessStatus.Complete]
                                              : CountProcessStatus[ProcessStatus.Processing];
                    }
                }
            }
        }

        /// <summary>
        /// Fills audit and case fields on every built line before saving. Counter and assigner are
        /// set to the current user only where they are still empty.
        /// </summary>
        void SetOthreInfo()
        {
            var curUser = UserContext.GetLoginUser();
            foreach (var item in nowDetails)
            {
                CommonMethod.AutoFillModelData(item, _unity);
                if (string.IsNullOrEmpty(item.COUNTED_BY))
                {
                    item.COUNTED_BY = curUser.UserID;
                    item.COUNTED_DATE = DateTime.Now;
                }
                if (string.IsNullOrEmpty(item.ASSIGN_BY))
                {
                    item.ASSIGN_BY = curUser.UserID;
                    item.ASSIGN_DATE = DateTime.Now;
                }
                //盘点明细中可能未设置箱规
                if (item.CASE_LEVEL_QTY.GetValueOrDefault() == 0)
                {
                    string packId = item.PACK_ID;
                    if (string.IsNullOrEmpty(packId))
                    {
                        // Without a pack on the line, the SKU's pack is read under the line's SKU
                        // owner.
                        packId = ownerInfo.GetSku(item.SKU_OWNER_ID, item.SKU_ID).PACK_ID;
                    }
                    skuPackService.Init(packId);
                    // With no case-level pack, CASE_LEVEL_QTY becomes 0.
                    item.CASE_LEVEL_QTY = skuPackService.CasePack != null ? skuPackService.CasePack.PACK_QTY : 0M;
                }
                //给短批次尾箱盘点时，自动带出是否为尾箱
                if (item.INV_CASE_QTY.GetValueOrDefault() == 0)
                {
                    // Case counts are whole cases only: INV_QTY 25 with a case of 12 gives 2.
                    // INV_CASE_QTY is kept once set, while COUNT_CASE_QTY and ADJ_CASE_QTY are
                    // recomputed on every run.
                    item.INV_CASE_QTY = Math.Truncate(CommonMethod.GetDecDivide(item.INV_QTY, item.CASE_LEVEL_QTY));
                }
                item.COUNT_CASE_QTY = Math.Truncate(CommonMethod.GetDecDivide(item.COUNT_QTY, item.CASE_LEVEL_QTY));
                item.ADJ_CASE_QTY = Math.Truncate(CommonMethod.GetDecDivide(item.DIFF_QTY, item.CASE_LEVEL_QTY));
            }
        }

        /// <summary>
        /// 单据状态跟随明细状态
        /// </summary>
        public void UpdateInvCountStatus()
        {
            List<int> allStatus = new List<int>();
            // The statuses of this run's lines are combined with those of stored lines this run
            // did not touch, told apart by LINE_ID.
            allStatus.AddRange(nowDetails.Select(s => s.INVCOUNT_STATUS_SC).Distinct());
            List<decimal> lineIds = nowDetails.Select(s => s.LINE_ID).ToList();
            //库内已有的非本次操作的明细行状态
            allStatus.AddRange(_crud.GetQueryableByQuery<inv_count_detail>(q => q.INVCOUNT_ID == _invcountId && !lineIds.Contains(q.LINE_ID), false).Select(s => s.INVCOUNT_STATUS_SC).Distinct().ToList());
            //去重
            allStatus = allStatus.Distinct().ToList();
            // With no complete line the order takes the new status of the current type. A complete
            // line with no New line gives complete, and a complete line plus a New line gives
            // processing, so {complete, in counting} gives complete.
            bool isNew = allStatus.Any(n => n == InvCountStatus.New);
            bool isComplete = allStatus.Any(n => n == CountProcessStatus[ProcessStatus.Complete]);
            //0新建、1所有明细状态为完成、3不是以上两种情况。
            int step = 0;
            if (!isComplete)
            {
                step = CountProcessStatus[ProcessStatus.New];
            }
            else if (!isNew)
            {
                step = CountProcessStatus[ProcessStatus.Complete];
            }
            else
            {
                step = CountProcessStatus[ProcessStatus.Processing];
            }
            // Only a real change queues the order update and rewrites the step dates.
            if (InvCount.INVCOUNT_STATUS_SC != step)
            {
                InvCount.INVCOUNT_STATUS_SC = step;
                CommonMethod.AutoFillModelData(InvCount, _unity);
                _unitofWorkWrap.Update<SCM.WMS7.Model.Models.inv_count>(InvCount);
                //更新操作时间
                var oStatus = releateData.GetProcess(CountProcessStatus[ProcessStatus.Complete]);
                oStatus.EXECUTE_B_DATE = null;
                oStatus.EXECUTE_E_DATE = null;
                //若为新建以外的状态，则必须需要开始时间
                if (InvCount.INVCOUNT_STATUS_SC != CountProcessStatus[ProcessStatus.New])
                {
                    oStatus.EXECUTE_B_DATE = DateTime.Now;
                }
                //已完成则必须要有结束时间
                if (InvCount.INVCOUNT_STATUS_SC == CountProcessStatus[ProcessStatus.Complete])
                {
                    oStatus.EXECUTE_E_DATE = DateTime.Now;
                }
                CommonMethod.AutoFillModelData(oStatus, _unity);
            }
        }

        /// <summary>
        /// 关闭单据
        /// </summary>
        public void Close()
        {
            // Sets the status and stamps the Closed step, but queues no update and calls no
            // Commit.
            CheckExist();
            InvCount.INVCOUNT_STATUS_SC = InvCountStatus.Closed;
            UpdateOrderProcess(InvCountStatus.Closed, true);
        }

        /// <summary>
        /// 设置状态
        /// </summary>
        /// <param name="step"></param>
        /// <param name="isCompleted"></param>
        private void UpdateOrderProcess(int step, bool isCompleted)
        {
            // A status code with no row throws with the code in the message. Close relies on
            // GenerateStatus having made a Closed row.
            var status = Process.FirstOrDefault(n => n.STATUS == step);
            if (status == null)
            {
                throw new BusinessException(string.Format("{0}步骤不存在", step));
            }
            status.EXECUTE_B_DATE = DateTime.Now;
            status.CREATED_BY = UserContext.GetLoginUser().UserID;
            if (isCompleted)
            {
                status.EXECUTE_E_DATE = DateTime.Now;
            }
        }

        #endregion 修改页面--逻辑部分


        #region 创建页面--逻辑部分

        /// <summary>
        /// Call before CreateInvCountOrder; SetOrderDefault and CheckInventory read IsUsingAllRule
        /// and IsVerifyInventory through Options.
        /// </summary>
        public void SetOptions(InvCountServiceOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// 创建盘点单
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="detailDtos"></param>
        /// <returns></returns>
        public string CreateInvCountOrder(InvCountEditDTO dto, List<SaveInvCountDetailEditDTO> detailDtos)
        {
            // ProhibitCommit is called before the inner steps, which each call Commit themselves,
            // and ResetCommit is called before the final Commit.
            _unitofWorkWrap.ProhibitCommit();
            Reset();

            //创建单据
            CreatOrder(dto);
            //创建明细
            CreatFstDetails(detailDtos);
            //设置提交状态
            if (isAutoCommit)
            {
                _unitofWorkWrap.ResetCommit();
            }
            //提交事务
            _unitofWorkWrap.Commit();
            return InvCount.INVCOUNT_ID;
        }

        /// <summary>
        /// 设置单据
        /// </summary>
        /// <param name="dto"></param>
        public void CreatOrder(InvCountEditDTO dto)
        {
            // isCreate makes UpdateStatus skip its direct update and makes GetMaxLineId return 0.
            isCreate = true;
            CheckRequired(dto);
            // The rule is loaded by the DTO's rule id because no order exists yet for CountRule to
            // read.
            SetRuleDefault(dto.INVCOUNT_RULE_ID);
            CheckInvCountRule();
            CheckIsManualRandom(dto.INV_RANDOM_COUNT_RULE_ID);
            inv_count count = new SCM.WMS7.Model.Models.inv_count();
            WmsAutoMapper.Mapper.Map<InvCountEditDTO, inv_count>(dto, count);
            // Must run before GenerateStatus, which writes the order id into each status row.
            SetOrderDefault(count);
            Process = GenerateStatus(count);
            // Stamps the New step as begun and completed by the current user.
            UpdateStatus(InvCountStatus.New);
            CommonMethod.AutoFillModelData(count, _unity);
            // The count date copies CREATED_DATE after AutoFillModelData has run.
            count.INVCOUNT_DATE = count.CREATED_DATE;
            _unitofWorkWrap.Insert<inv_count_status>(Process);
            _unitofWorkWrap.Insert<inv_count>(count);
            _unitofWorkWrap.Commit();
            // Keeps the new order so that InvCount returns it to CreatFstDetails without a lookup.
            this.invCount = count;
        }

        /// <summary>
        /// 创建初盘明细
        /// 根据规则生成
        /// </summary>
        /// <param name="dtoDetails"></param>
        public void CreatFstDetails(List<SaveInvCountDetailEditDTO> dtoDetails)
        {
            // With no inputs, no lines are made and the order keeps its current status.
            if (dtoDetails.IsEmpty())
            {
                return;
            }
            CheckExist();
            CheckInvCountRule();
            LoadData(dtoDetails);
            //获取库内当前行号
            decimal lineId = GetMaxLineId() + decimal.One;
            // Only the fields tracked for the first count decide which stock rows a line is split
            // into.
            List<string> upFields = CountRuleDetails.Where(x => x.IS_FST_COUNT_TRACKING == YNStatus.Y)
                .Select(x => x.FIELD_ID).ToList();
            details = new List<inv_count_detail>();
            foreach (var dto in dtoDetails)
            {
                inv_count_detail detail = WmsAutoMapper.Mapper.Map<SaveInvCountDetailEditDTO, inv_count_detail>(dto);
                SetDetailDefault(detail);
                // Looks the SKU up under the order's owner.
                CheckSkuExist(detail.SKU_ID);
                //获取明细数据
                var invDatas = GenerateDetailsByInv(detail, upFields, ref lineId);
                //拼接返回
                details.AddRange(invDatas);
            }
            FilterByRandomRule();
            //更改状态为下发
            InvCount.INVCOUNT_STATUS_SC = InvCountStatus.CReleased;
            // Moves the order to released and stamps that step before the lines are queued.
            UpdateStatus(InvCountStatus.CReleased);
            _unitofWorkWrap.Insert<inv_count_detail>(details);
            _unitofWorkWrap.Commit();
        }

        /// <summary>
        /// 检测必填项
        /// </summary>
        /// <param name="invCount"></param>
        private void CheckRequired(InvCountEditDTO invCount)
        {
            // An owner and a rule id are both required before anything else is loaded.
            if (string.IsNullOrEmpty(invCount.OWNER_ID))
            {
                throw new BusinessException(C.R("货主信息不能为空"));
            }
            if (string.IsNullOrEmpty(invCount.INVCOUNT_RULE_ID))
            {
                throw new BusinessException(C.R("盘点规则不能为空"));
            }
        }

        /// <summary>
        /// 检测盘点规则
        /// </summary>
        private void CheckInvCountRule()
        {
            if (CountRule == null || CountRuleDetails.IsEmpty())
            {
                throw new BusinessException(C.R("盘点规则不能为空"));
            }
        }

        /// <summary>
        /// 检测货品存在
        /// </summary>
        /// <param name="skuId"></param>
        private void CheckSkuExist(string skuId)
        {
            if (ownerInfo.GetSku(InvCount.OWNER_ID, skuId) == null)
            {
                throw new BusinessException(C.R("货品") + C.R("SKU_ID") + C.R("不存在"));
            }
        }

        /// <summary>
        /// 检测是否手工
        /// </summary>
        /// <param name="randomRuleId"></param>
        private void CheckIsManualRandom(string randomRuleId)
        {
            if (randomRuleId.IsNullOrEmpty())
            {
                return;
            }
            var random = _crud.GetByID<inv_random_count_rule>(randomRuleId);
            // A random rule of manual type is refused. An id that finds no rule passes.
            if (random?.INV_RANDOM_COUNT_TYPE == (SCM.WMS7.DTO.Enum.RandomCountType.MANUAL).OrdinalCode())
            {
                throw new BusinessException(C.R("RandomInvCount_000001"));
            }
        }

        /// <summary>
        /// 检测库存是否大于或者等于单据匹配到的库存
        /// </summary>
        /// <param name="invs"></param>
        /// <param name="detail"></param>
        private void CheckInventory(List<vinventory> invs, inv_count_detail detail)
        {
            if (invs.IsEmpty())
            {
                throw new BusinessException(C.R("货主")
                        + "[" + detail.OWNER_ID + "]" + C.R("货品")
                        + "[" + detail.SKU_ID + "]" + C.R("WMS不存在该批次库存"));
            }
            if (Options.IsVerifyInventory)
            {
                // With IsVerifyInventory, the summed book quantity must equal the line's INV_QTY
                // exactly; rows of 4 and 6 pass for 10 and fail for 9 or 11.
                if (!(invs.Sum(x => x.INV_QTY) == detail.INV_QTY))
                {
                    throw new BusinessException(C.R("货主")
                        + "[" + detail.OWNER_ID + "]" + C.R("货品")
                        + "[" + detail.SKU_ID + "]" + C.R("WMS库存量与盘点量不一致"));
                }
            }
        }

        /// <summary>
        /// 获取默认的规则
        /// </summary>
        private void SetRuleDefault(string ruleId)
        {
            // Fills the rule fields directly, so CountRule and CountRuleDetails skip their lookup
            // by the order's rule id.
            countRule = ruleInfo.GetCountRule(ruleId);
            countRuleDetails = ruleInfo.GetCountRuleDetails(ruleId);
        }

        /// <summary>
        /// 获取默认参数
        /// </summary>
        private void SetOrderDefault(inv_count invCount)
        {
            // A given id is kept; otherwise the next number of the INV_COUNT sequence is used.
            invCount.INVCOUNT_ID = invCount.INVCOUNT_ID.IsNullOrEmpty() ?
                NextNumGenService.GetInstance().GenNextNumStr("INV_COUNT", null)
                : invCount.INVCOUNT_ID;
            invCount.INVCOUNT_STATUS_SC = CommonStatus.New;
            if (invCount.INVCOUNT_MODE_SC.IsNullOrEmpty())
            {
                invCount.INVCOUNT_MODE_SC = "Task";
            }
            if (invCount.INVCOUNT_TYPE_SC.IsNullOrEmpty())
            {
                invCount.INVCOUNT_TYPE_SC = "PhysicalCount";
            }
            if (invCount.INVCOUNT_PATTERN_SC.IsNullOrEmpty())
            {
                invCount.INVCOUNT_PATTERN_SC = "10";
            }
            /*设置盘点方式--根据所使用的盘点规则
             * 必填项不作删除
             * */
            if (Options.IsUsingAllRule)
            {
                // Collects the names of InvCountEditDTO properties whose DTOEdit group is 盘点规则设置
                // and passes them to Extend with the rule.
                string[] doNotSet = typeof(InvCountEditDTO).GetProperties()
                    .Where(n => n.GetCustomAttributes(typeof(Quantum.FrameWorkCore.WebUI.AttributeTool.DTOEditAttribute), false)
                    .Any(a => (a as Quantum.FrameWorkCore.WebUI.AttributeTool.DTOEditAttribute).GroupName == "盘点规则设置"))
                    .Select(n => n.Name)
                    .ToArray();
                SCM.WMS7.DTO.AutoMapper.Extend(invCount, CountRule, string.Empty, true, null, doNotSet);
                // The mode is then taken from the rule, replacing the Task default set above.
                invCount.INVCOUNT_MODE_SC = CountRule.INV_COUNT_MODE_SC;
            }
        }

        /// <summary>
        /// 设置明细默认参数
        /// </summary>
        /// <param name="detail"></param>
        private void SetDetailDefault(inv_count_detail detail)
        {
            detail.INVCOUNT_ID = InvCount.INVCOUNT_ID;
            detail.INVCOUNT_STATUS_SC = InvCountStatus.New;
            detail.INVCOUNT_DETAIL_TYPE = "FST";
            detail.ASSIGN_BY = InvCount.ASSIGN_BY;
            detail.ASSIGN_DATE = InvCount.ASSIGN_DATE;
            if (string.IsNullOrEmpty(detail.OWNER_ID))
            {
                detail.OWNER_ID = InvCount.OWNER_ID;
            }
            if (string.IsNullOrEmpty(detail.SKU_OWNER_ID))
            {
                detail.SKU_OWNER_ID = InvCount.OWNER_ID;
            }

            // With no pack on the input, the SKU's pack is used; a pack that is given must exist
            // in the pack service.
            var sku = ownerInfo.GetSku(detail.OWNER_ID, detail.SKU_ID);
            if (string.IsNullOrEmpty(detail.PACK_ID))
            {
                detail.PACK_ID = sku.PACK_ID;
            }
            else
            {
                skuPackService.Init(detail.PACK_ID);
                if (!skuPackService.HasPack)
                {
                    throw new BusinessException(C.R("包装信息") + C.R("PACK_ID") + C.R("不存在"));
                }
            }
        }

        /// <summary>
        /// 生成状态
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        private List<inv_count_status> GenerateStatus(inv_count dto)
        {
            List<inv_count_status> process = new List<inv_count_status>();
            var statuFields = typeof(InvCountStatus).GetFields();
            SysCodeSetting sysCodeSetting = new SysCodeSetting(SysCodeSetting.INV_COUNT_STATUS, this._unity);

            //默认按SEQ_NO 10 依次递增再排序
            int seqNo = 10;
            foreach (var field in statuFields)
            {
                // Skips fields whose names contain Part or ing, so the in-progress statuses get no
                // row. Kept rows are numbered 10, 20, 30 and so on, in field order.
                if (!field.Name.Contains("Part") && !field.Name.Contains("ing"))
                {
                    var detail = sysCodeSetting.GetDetail(field.GetValue(field).ToString());
                    //过滤
                    inv_count_status status = new SCM.WMS7.Model.Models.inv_count_status();
                    status.GUID = Guid.NewGuid().ToString("N");
                    status.ORDER_ID = dto.INVCOUNT_ID;
                    status.SEQ_NO = seqNo;
                    // STATUS is parsed from the sys code detail as an integer.
                    status.STATUS = int.Parse(detail.SYS_CODE);
                    status.STATUS_NAME = detail.SYS_CODE_DESCR_CH;
                    status.WH_ID = CommonMethod.GetWhGid(_unity);
                    CommonMethod.AutoFillModelData(status, _unity);
                    process.Add(status);
                    seqNo = seqNo + 10;
                }
            }
            return process;
        }

        /// <summary>
        /// 更新操作时间
        /// </summary>
        /// <param name="step"></param>
        /// <param name="isComplted"></param>
        private void UpdateStatus(int step, bool isComplted = true, bool isForward = false)
        {
            var curUser = Utility.GetLoginUser();
            var status = Process.FirstOrDefault(n => n.STATUS == step);
            // Going forward stamps the user, a begin date if none is set, and an end date when
            // completed. Going back clears the end date, and with isComplted also the begin date
            // and user.
            if (!isForward)
            {
                status.EXECUTE_BY = curUser.UserID;
                if (status.EXECUTE_B_DATE == null)
                {
                    status.EXECUTE_B_DATE = DateTime.Now;
                }
                if (isComplted)
                {
                    status.EXECUTE_E_DATE = DateTime.Now;
                }
            }
            else
            {
                status.EXECUTE_E_DATE = null;
                if (isComplted)
                {
                    status.EXECUTE_B_DATE = null;
                    status.EXECUTE_BY = null;
                }
            }
            // While creating, or with auto commit off, the change stays on the tracked rows and is
            // not sent through _crud.
            if (!isCreate && isAutoCommit)
            {
                _crud.Update(status);
            }
        }

        /// <summary>
        /// 设置与设备作业有关的数据
        /// </summary>
        /// <param name="invCountDetail"></param>
        private void SetDeviceTaskRelated(inv_count_detail invCountDetail)
        {
            // Device task links are cleared, and the device task flag is copied from the rule onto
            // each new line.
            invCountDetail.EQUIPMENT_CODE = string.Empty;
            invCountDetail.DEVICE_INTERACTIVE_TASK_ID = string.Empty;
            invCountDetail.IS_CREATE_DEVICE_TASK = this.CountRule.IS_GENERATE_DEVICE_TASK;
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="dtoDetails"></param>
        private void LoadData(List<SaveInvCountDetailEditDTO> dtoDetails)
        {
            List<string> skuIds = dtoDetails.Select(x => x.SKU_ID).Distinct().ToList();
            ownerInfo.AddSkus(InvCount.OWNER_ID, skuIds.ToArray());
            // Registers the pack ids of all cached SKUs of the owner, not only the SKUs of this
            // call.
            var skuDatas = ownerInfo.GetSkus(InvCount.OWNER_ID);
            skuPackService.Register2(skuDatas.Select(n => n.PACK_ID).Distinct().ToList());
        }

        /// <summary>
        /// 获取已盘点明细最大行号
        /// </summary>
        private decimal GetMaxLineId()
        {
            //如果不是创建
            if (!isCreate)
            {
                // FirstOrDefault on decimal gives 0 for an order without lines, so numbering then
                // starts at 1.
                return _crud.GetQueryableByQuery<inv_count_detail>(q => q.INVCOUNT_ID == InvCount.INVCOUNT_ID, false)
                    .Select(n => n.LINE_ID).OrderByDescending(n => n).FirstOrDefault();
            }
            else
            {
                return decimal.Zero;
            }
        }

        #endregion 创建页面--逻辑部分
    }
}
