/*
 * Validates lot attributes of receipt or inventory-transfer detail lines against warehouse
 * configuration and SKU revision data. The class is stateful: an Init overload sets receipt,
 * owner, SKUs and sku_rule rows; SetLotAttr01 collects LOT_ATTR01 codes; SetWhConfigList maps them
 * to wh_config_list rows; SetSkuRevision loads revision rows filtered by those SKUs and
 * organisation codes. Checks such as CheckLotAttr07 then read these fields, so the setters must
 * run first. CheckInvTransferDetailLotAttr runs the whole chain for each group of transfer lines
 * and moves failing lines into SyncResult errors.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Quantum.Framework;
using Quantum.Framework.CustomAttribute;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    public class LotAttrCheckProcess
    {
        IWmsWorkContext _unity;
        UnitOfWork<scmwmsContext> _unitOfWork;

        CrudRepositoryBase _repo;

        /// <summary>
        /// Warehouse config rows whose LOGIC_CODE is among the collected lot codes; null until
        /// SetWhConfigList or InitAllLogicOrzCode runs.
        /// </summary>
        List<WHConfigListQueryDTO> _whConfigList;
        /// <summary>
        /// Revision rows loaded by SetSkuRevision and read by ReversionControl and CheckLotAttr07.
        /// </summary>
        List<SkuRevision> _skuRevisions;
        WHConfigQueryDTO _whModel;

        string _receiptId;
        string _ownerId;
        List<string> _skuIds;
        /// <summary>
        /// Collected LOT_ATTR01 codes; both SetLotAttr01 overloads only append, so codes from
        /// earlier calls stay in the list.
        /// </summary>
        List<string> _lotAttr01List;
        /// <summary>
        /// sku_rule rows for the current owner and SKUs, read for the IS_BULK_GOODS flag.
        /// </summary>
        List<sku_rule> _skuList;

        CacheReceiptRelatedData cacheReceiptRelatedData;
        CacheOwnerInfo cacheOwnerInfo;

        public LotAttrCheckProcess(IWmsWorkContext unity)
        {
            _unity = unity;
            _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            _repo = unity.Resolve<CrudRepositoryBase>();
            _whModel = CommonMethod.GetWh(unity);
            _lotAttr01List = new List<string>();
            cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        /// <summary>
        /// 初始化基本信息
        /// </summary>
        /// <param name="cacheReceiptRelatedData"></param>
        /// <param name="skuIds">null则默认获取入库单明细内所有的来初始化</param>
        public void Init(CacheReceiptRelatedData cacheReceiptRelatedData, List<string> skuIds = null)
        {
            this.cacheReceiptRelatedData = cacheReceiptRelatedData;

            _receiptId = cacheReceiptRelatedData.OrderId;
            _ownerId = cacheReceiptRelatedData.GetOrder()?.OWNER_ID;

            if (skuIds != null)
            {
                _skuIds = skuIds;
                cacheOwnerInfo.AddSkuRules(_ownerId, skuIds.ToArray());
                _skuList = cacheOwnerInfo.GetSkuRules(_ownerId, skuIds.ToArray());
            }
        }

        public void Init(string receiptId, string ownerId, List<string> skuIds = null)
        {
            _receiptId = receiptId;
            _ownerId = ownerId;
            _skuIds = skuIds;

            // Loads sku_rule rows through the repository rather than the owner cache.
            _skuList = _repo.GetByQuery<sku_rule>(x => skuIds.Contains(x.SKU_ID) && x.OWNER_ID == ownerId).ToList();
        }

        /// <summary>
        /// 获取该入库单下的关锁公司批次
        /// </summary>
        public void SetLotAttr01()
        {
            var s = _repo.GetByQuery<v_receipt_detail>(x => x.RECEIPT_ID == _receiptId && _skuIds.Contains(x.SKU_ID)
                && !string.IsNullOrEmpty(x.LOT_ATTR01)).FirstOrDefault();
            if (s != null)
            {
                _lotAttr01List.Add(s.LOT_ATTR01);
            }
        }

        public void SetLotAttr01(List<string> lotAttr01s)
        {
            _lotAttr01List.AddRange(lotAttr01s);
        }

        /// <summary>
        /// 获取该入库单下所有关锁公司批次所属的组织
        /// </summary>
        public void SetWhConfigList()
        {
            if (StringHelper.IsEmpty(_lotAttr01List))
            {
                throw new BusinessException(C.R(string.Format(C.R("入库单{0}无关锁公司批次"), _receiptId)));
            }

            var OwConfig = CommonMethod.GetWh(_unity);
            var w = OwConfig?.WhConfigList;
            if (w?.Any() == true)
            {
                _whConfigList = w.Where(w => _lotAttr01List.Contains(w.LOGIC_CODE)).ToList();
            }
            else
            {
                // Each code is escaped and quoted, e.g. A1 and B'2 become 'A1','B''2' for the IN
                // list.
                string lot_attr_01 = _lotAttr01List.Select(x => ToSqlLiteral(x)).Join(",");
                string str_sql = $@"SELECT * FROM rolemanage.`wh_config_list` WHERE LOGIC_CODE in ({lot_attr_01}) AND WH_GID = {ToSqlLiteral(_whModel.WH_GID)}; ";
                _whConfigList = _unitOfWork.DataContext.Database.SqlQuery<WHConfigListQueryDTO>(str_sql).ToList();
            }
            
        }

        /// <summary>
        /// 获取对应批次的revision的值
        /// </summary>
        public void SetSkuRevision()
        {
            string str_sql = "SELECT SKU_ID,REVISION,REVISION_QTY_CONTROL_CODE,UDF3 AS LOGIC_ORZ_CODE,UPDATED_DATE FROM tt_lorrovex_sku_revision WHERE 1=1 ";
            if (!StringHelper.IsEmpty(_skuIds))
            {
                str_sql += " AND SKU_ID IN ({0}) ";
                // Format runs right after the SKU clause is appended, so its {0} is filled before
                // the organisation clause adds a new {0}.
                str_sql = string.Format(str_sql, _skuIds.Select(x => ToSqlLiteral(x)).Join(","));
            }
            if (!StringHelper.IsEmpty(_whConfigList))
            {
                str_sql += " AND UDF3 IN ({0}) ";
                str_sql = string.Format(str_sql, _whConfigList.Select(x => ToSqlLiteral(x.LOGIC_ORZ_CODE)).Join(","));
            }
            _skuRevisions = _unitOfWork.DataContext.Database.SqlQuery<SkuRevision>(str_sql).ToList();
        }

        /// <summary>
        /// 关锁公司批次是否存在
        /// </summary>
        /// <returns></returns>
        public bool IsLotAttr01Exist()
        {
            // True when any config row matched the collected lot codes.
            return !StringHelper.IsEmpty(_whConfigList);
        }

        /// <summary>
        /// 指定的关锁公司批次是否存在
        /// </summary>
        /// <param name="lotAttr01"></param>
        /// <returns></returns>
        public bool IsLotAttr01Exist(string lotAttr01)
        {
            return !StringHelper.IsEmpty(_whConfigList) && _whConfigList.Any(x => x.LOGIC_CODE == lotAttr01);
        }

        /// <summary>
        /// 指定的COO是否存在
        /// </summary>
        /// <param name="lotAttr04"></param>
        /// <returns></returns>
        public bool IsLotAttr04Exist(string lotAttr04)
        {
            SearchParameters searchParameters = new SearchParameters();
            searchParameters.PageInfo.PageSize = 1;
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "CountryCode3ID", Method = QueryMethod.EqualTo, Value = lotAttr04 });
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "IS_ACTIVE", Method = QueryMethod.EqualTo, Value = "Y" });
            var coolist = SCMConfigrationClinet.GetInstance().GetCountryInfoList(searchParameters);
            return !StringHelper.IsEmpty(coolist);
        }

        /// <summary>
        /// 指定的BOM/DWG Revision受控码
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="logicOrgCode"></param>
        /// <returns></returns>
        public string ReversionControl(string skuId, string logicOrgCode)
        {
            if (_skuRevisions == null || !_skuRevisions.Any())
            {
                return "N";
            }

            if (!_skuRevisions.Any(x => x.SKU_ID == skuId && x.LOGIC_ORZ_CODE == logicOrgCode))
            {
                return "N";
            }

            var m = _skuRevisions.Where(x => x.SKU_ID == skuId && x.LOGIC_ORZ_CODE == logicOrgCode)
                              .OrderBy(c => c.UPDATED_DATE)
                              .First();
            return m.REVISION_QTY_CONTROL_CODE;
        }

        public void CheckLotAttr07(string skuId, string lotAttr07, string lotAttr01 = "")
        {
            string logicOrgCode = string.Empty;
            // 取第一个部门代码验证
            if (string.IsNullOrEmpty(lotAttr01))
            {
                // Without a lot code the first config row decides; if no row is found,
                // logicOrgCode stays null.
                logicOrgCode = _whConfigList.FirstOrDefault()?.LOGIC_ORZ_CODE;
            }
            else
            {
                // 取第一个部门代码验证
                logicOrgCode = _whConfigList.FirstOrDefault(x => x.LOGIC_CODE == lotAttr01)?.LOGIC_ORZ_CODE;
            }

            //检查BOM/DWG Revision受控码
            string r = ReversionControl(skuId, logicOrgCode);
            //检查SKU是否批次货品
            string is_bulk_goods = _skuList.FirstOrDefault(x => x.SKU_ID == skuId)?.IS_BULK_GOODS;
            // The revision control code must equal the SKU's IS_BULK_GOODS flag; e.g. no revision
            // row gives "N", so a SKU flagged "Y" fails here, and a SKU with no sku_rule row gives
            // null, which equals neither "Y" nor "N".
            if (r != is_bulk_goods)
            {
                throw new BusinessException(string.Format(C.R("品名{0}系统单据批次货品标识{1}，实物批次控制码判断结果{2}，无法入库"), skuId, is_bulk_goods, r));
            }

            // After the equality check, only "Y" marks a bulk good; any other code is treated as
            // non-bulk.
            bool isBulkGoods = r == "Y" ? true : false;
            if (isBulkGoods && string.IsNullOrEmpty(lotAttr07))
            {
                throw new BusinessException(string.Format(C.R("品名{0}属于批次货品，但是未导入明细管理批次(Lot#)，无法入库，请检查"), skuId, logicOrgCode));
            }

            if (!isBulkGoods && !string.IsNullOrEmpty(lotAttr07))
            {
                throw new BusinessException(string.Format(C.R("品名{0}不属于批次货品，请勿导入明细管理批次(Lot#)，请检查"), skuId, logicOrgCode));
            }

            // For bulk goods the Lot# must match a REVISION of this SKU in any loaded
            // organisation, not only in logicOrgCode.
            if (isBulkGoods && !string.IsNullOrEmpty(lotAttr07) && !_skuRevisions.Any(x => x.SKU_ID == skuId && x.REVISION == lotAttr07))
            {
                throw new BusinessException(string.Format(C.R("品名{0}关锁公司{1} 的Rerev号{2}不存在对应的sku重新修订版本基础信息档案"), skuId, logicOrgCode, lotAttr07));
            }
        }

        /// <summary>
        /// With an empty list, loads every config row of the warehouse and uses all their
        /// LOGIC_CODEs; then appends the codes and rebuilds _whConfigList through SetWhConfigList,
        /// which throws if there are still no codes.
        /// </summary>
        void InitAllLogicOrzCode(List<string> lotAttr01s)
        {
            if (StringHelper.IsEmpty(lotAttr01s))
            {
                string str_sql = $@"SELECT * FROM rolemanage.`wh_config_list` WHERE WH_GID = {ToSqlLiteral(_whModel.WH_GID)}; ";
                _whConfigList = _unitOfWork.DataContext.Database.SqlQuery<WHConfigListQueryDTO>(str_sql).ToList();
                lotAttr01s = _whConfigList.Select(x => x.LOGIC_CODE).Distinct().ToList();
            }
            SetLotAttr01(lotAttr01s);

            SetWhConfigList();
        }

        /// <summary>
        /// 根据不同的批次值查询是否存在批次，不存在then检查修改前后批次属性一不同，检查
        /// </summary>
        /// <param name="ResList"></param>
        /// <param name="inDetails"></param>
        /// <param name="outDetails"></param>
        public void CheckInvTransferDetailLotAttr(List<SyncResult> ResList, List<InvTransferDetailEditDTO> inDetails, out List<InvTransferDetailEditDTO> outDetails)
        {
            if (StringHelper.IsEmpty(inDetails))
            {
                outDetails = new List<InvTransferDetailEditDTO>();
                return;
            }
            inDetails.ForEach(x =>
            {
                // Lines without a target SKU keep their source SKU, so later grouping and checks
                // use the effective target.
                x.TO_SKU_ID = string.IsNullOrEmpty(x.TO_SKU_ID) ? x.SKU_ID : x.TO_SKU_ID;
            });
            // The first line's OWNER_ID is passed to Init as the owner, with an empty receipt id.
            var transferId = inDetails.First().OWNER_ID;

            //根据移入品名获取基础，初始化组织获取关锁公司
            var skuIds = inDetails.Select(x => x.TO_SKU_ID).Distinct().ToList();
            Init("", transferId, skuIds);

            // Only lines whose lot code changes are checked for an existing lot company; an empty
            // result makes InitAllLogicOrzCode load all warehouse codes.
            var toLotattr01List = inDetails.Where(x => x.FROM_LOT_ATTR01 != x.TO_LOT_ATTR01)
                                           .Select(x => x.TO_LOT_ATTR01).Distinct().ToList();
            InitAllLogicOrzCode(toLotattr01List);

            toLotattr01List.ForEach(item =>
            {
                if (IsLotAttr01Exist(item))
                {
                    // Returning from the lambda only skips to the next code.
                    return;
                }
                var errorList = inDetails.Where(x => x.TO_LOT_ATTR01 == item);

                //添加异常信息
                ResList.AddRange(BuildSyncResult(errorList, C.R("关锁公司批次不存在")));

                // AddRange enumerates errorList before inDetails is replaced, and Except
                // enumerates it again over the same source list.
                inDetails = inDetails.Except(errorList).ToList();
            });
            if (StringHelper.IsEmpty(inDetails))
            {
                outDetails = inDetails;
                return;
            }

            // The grouping is taken over the list as it stands here; later reassignments of
            // inDetails in the catch do not change which groups run.
            inDetails.GroupBy(x => new { x.TO_SKU_ID, x.TO_LOT_ATTR01, x.TO_LOT_ATTR07 }).ForEach(item =>
            {
                var itemKey = item.Key;
                List<string> toLot01List = new List<string>();
                try
                {
                    if (!string.IsNullOrEmpty(itemKey.TO_LOT_ATTR01))
                    {
                        toLot01List.Add(itemKey.TO_LOT_ATTR01);
                    }

                    // Each group reloads config and revision data with its own lot code; because
                    // codes only accumulate, _whConfigList also keeps the codes of earlier groups.
                    InitAllLogicOrzCode(toLot01List);
                    SetSkuRevision(); //多放一次，为了排查错误

                    CheckLotAttr07(itemKey.TO_SKU_ID, itemKey.TO_LOT_ATTR07, itemKey.TO_LOT_ATTR01);
                }
                catch (Exception e)
                {
                    var errorList = inDetails.Where(x => x.TO_SKU_ID == itemKey.TO_SKU_ID && x.TO_LOT_ATTR01 == itemKey.TO_LOT_ATTR01 && x.TO_LOT_ATTR07 == itemKey.TO_LOT_ATTR07);

                    //添加异常信息
                    ResList.AddRange(BuildSyncResult(errorList, e.Message));
                    inDetails = inDetails.Except(errorList).ToList();
                }
            });
            outDetails = inDetails;
        }

        /// <summary>
        /// The Select is lazy: SyncResult objects are built when the caller enumerates, each marked
        /// IS_OK "N".
        /// </summary>
        IEnumerable<SyncResult> BuildSyncResult(IEnumerable<InvTransferDetailEditDTO> errorList, string errorMessage)
        {
            return errorList.Select(x => new SyncResult
            {
                WH_ID = _whModel.WH_ID,
                DATA_ID = x.TRANSFER_ID,
                DATA_LINE_ID = x.LINE_ID.ToString(),
                IS_OK = "N",
                DATA = x,
                ERROR_MSG = string.Format(errorMessage)
            });
        }

        /// <summary>
        /// Doubles backslashes and single quotes and wraps the value in quotes, e.g. O'K becomes
        /// 'O''K'; null becomes an empty quoted string.
        /// </summary>
        static string ToSqlLiteral(string value)
        {
            return "'" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''") + "'";
        }
    }
}
