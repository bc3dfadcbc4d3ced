/*
 * Turns QC history rows into inventory transfer orders that move stock to another logical
 * warehouse. Execute runs a fixed chain: it sets defaults and splits the request filters, queries
 * qc_detail_history rows joined to their receipts, and loads matching inventory grouped by the
 * inventory key fields. It then builds one transfer per QC_ID. Each history row is checked against
 * a shared available-quantity balance: failing rows get their error written back to the history
 * table and are skipped, and rows that pass carry their GUID into the transfer detail.
 */
using Quantum.Applications.EF;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.RoleManage;
using SCM.Contract.RoleManage.Model;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Frontier;
using SCM.WMS7.DTO.RabbitMQ;
using SCM.WMS7.DTO.Rel;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;
using static Quantum.FrameWorkCore.WebUI.C;
using static SCM.WMS7.Service.Common.CommonMethod;
using static SCM.WMS7.Service.Common.ThrowHelper;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    /// <summary>
    /// 一键生成换货转移服务
    /// </summary>
    public partial class AtuoGenerateInvTransferOneKeyProcess : BaseJobService<GenerateInvTransferDTO>
    {
        /// <summary>
        /// Receipt type codes and owner ids split from the request; both lists are bound to the IN
        /// clauses of the query.
        /// </summary>
        private List<string> _orderTypes;
        private List<string> _ownerIds;
        private List<QcResultInfo> _qcResultInfos;
        private List<InventoryInfo> _inventoryInfos;
        /// <summary>
        /// Logical warehouse config keyed by LOGIC_CODE. A row's LOT_ATTR01 must be a key here, and
        /// that entry's WHCONFIGLIST_UDF4 becomes the target lot attribute.
        /// </summary>
        private Dictionary<string, WHConfigListQueryDTO> _logicWhDic;
        /// <summary>
        /// One entry per QC_ID that kept at least one valid row, pairing the transfer order with
        /// the inventory rows it draws on.
        /// </summary>
        private List<InvtransfetInfo> _invtransfetInfos;
        /// <summary>
        /// Selects history rows with STATUS_SC 30 and the given owners, receipt types and QC result
        /// whose UDF5 is not 'Y'. TO_LOT is aliased to LOT so it maps onto QcResultInfo.LOT.
        /// </summary>
        private readonly string GetDataSql = @"SELECT qdh.GUID,r.RECEIPT_ID,qdh.QC_ID,r.OWNER_ID,qdh.SKU_ID,
          qd.RECEIPT_LINE_ID,qdh.TO_LOT AS LOT,qdh.LOC,qdh.LPN_ID,qdh.CASE_ID,
          qdh.QC_QTY,qdh.LOT_ATTR01 FROM receipt r 
          INNER JOIN qc_detail qd 
          ON r.RECEIPT_ID = qd.RECEIPT_ID 
          INNER JOIN qc_detail_history qdh 
          ON (qd.QC_ID = qdh.QC_ID AND  qd.LINE_ID = qdh.QC_LINE_ID)
          WHERE qdh.STATUS_SC = 30 AND (qdh.UDF5 IS NULL ||  qdh.UDF5 <> 'Y') AND r.OWNER_ID IN @OwnerIds AND r.RECEIPT_TYPE_SC IN @OrderTypes AND qdh.QC_RESULT_SC = @QcResult";

        public AtuoGenerateInvTransferOneKeyProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Each step fills fields the next one reads, so the order matters. InitData builds the
        /// lists GetData binds, CheckData stops the run when nothing matched, and InitInventory
        /// must run before the transfers are built because CheckQdh draws down its balances.
        /// </summary>
        public override void Execute()
        {
            // A BusinessException from any step ends the run and is recorded through AddErrorLog;
            // other exceptions are not caught here.
            try
            {
                ValidateParameter();

                InitData();

                GetData();

                CheckData();

                InitInventory();

                BuildInvtransfetInfo();

                Handle();

                SendMessage();
            }
            catch (BusinessException ex)
            {
                //设置错误日志
                AddErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// 校验参数
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        protected override void ValidateParameter()
        {
            // Base checks run first. After that, the warehouse must have logical warehouse config,
            // since every transfer line's target lot attribute comes from it.
            base.ValidateParameter();
            if (_whModel.WhConfigList.IsEmpty())
            {
                throw new BusinessException("仓库" + _whModel.WH_NAME + "没有维护逻辑仓");
            }
        }

        /// <summary>
        /// 参数初始化
        /// </summary>
        private void InitData()
        {
            // Defaults apply only when the request leaves the field empty: receipt type falls back
            // to ZJHHRK and QC result to OK.
            if (_requestParam.RECEIPT_TYPE_SC.IsNullOrEmpty())
            {
                _requestParam.RECEIPT_TYPE_SC = "ZJHHRK";
            }

            if (_requestParam.QC_RESULT_SC.IsNullOrEmpty())
            {
                _requestParam.QC_RESULT_SC = "OK";
            }
            // Both ASCII and full-width commas separate values and empty pieces are dropped, so
            // "A,B，,C" gives [A, B, C]. OWNER_ID gets no default.
            _orderTypes = _requestParam.RECEIPT_TYPE_SC.Split(new char[] { '，', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            _ownerIds = _requestParam.OWNER_ID.Split(new char[] { '，', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Several config rows may share a LOGIC_CODE; grouping and keeping the first avoids
            // the duplicate-key exception ToDictionary would raise.
            _logicWhDic = _whModel.WhConfigList.GroupBy(x => x.LOGIC_CODE).ToDictionary(x => x.Key, y => y.FirstOrDefault());
        }

        /// <summary>
        /// 查询数据
        /// </summary>
        private void GetData()
        {
            string sql = GetDataSql;

            // An optional extra condition from the request is appended with AND after the fixed
            // filters.
            if (_requestParam.SQL_WHERE.IsNotNullOrEmpty())
            {
                sql = sql + " AND " + _requestParam.SQL_WHERE;
            }
            // The owner and type lists are passed as parameters for the IN clauses, and the QC
            // result as a single value.
            _qcResultInfos = _repo.SqlQuery<QcResultInfo>(sql, new { OwnerIds = _ownerIds, OrderTypes = _orderTypes, QcResult = _requestParam.QC_RESULT_SC });
        }

        /// <summary>
        /// 校验数据
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckData()
        {
            // Throwing here ends Execute through its BusinessException handler, so nothing further
            // is loaded or written.
            if (_qcResultInfos.IsEmpty())
            {
                throw new BusinessException(R("没有查询到符合条件的质检结果"));
            }
        }

        /// <summary>
        /// 初始化库存信息
        /// </summary>
        private void InitInventory()
        {
            // Builds one search over vinventory from the inventory key fields of every QC row, so
            // all needed stock is fetched in a single query.
            SearchParameters searchParameters = CommonMethod.BuildKeyOrGroupSearchParameters<QcResultInfo>(_qcResultInfos, (@field, d) => ReflectionTool.GetPropertyValue(@field, d), false, ModelMutilKeyFields.InvKeyFields);
            // Inventory rows sharing the same key fields collapse into one InventoryInfo whose
            // AvailableQty is their summed AVAILABLE_QTY. CheckQdh later finds it by generating
            // the same key from a QC row.
            _inventoryInfos = _repo.GetByPage<vinventory>(searchParameters).ToList().GroupBy(x => CommonMethod.GenerateUniqueKey(x, ModelMutilKeyFields.InvKeyFields)).Select(x => new InventoryInfo()
            {
                InvKey = x.Key,
                AvailableQty = x.Sum(b => b.AVAILABLE_QTY).Value,
                Inventorys = x.ToList()
            }).ToList();
        }

        /// <summary>
        /// 构建调整信息
        /// </summary>
        private void BuildInvtransfetInfo()
        {
            // Set when any row fails its check, so the failure marks written by UpdateQdh get
            // committed even though those rows produce no transfer.
            bool isErr = false;
            _invtransfetInfos = new List<InvtransfetInfo>();
            // One transfer order per QC_ID. It belongs to the first row's owner and uses the QC_ID
            // as its external id.
            foreach (var group in _qcResultInfos.GroupBy(x => x.QC_ID))
            {
                List<QcResultInfo> qdhs = group.ToList();
                InvTransferEditDTO invtransfer = new InvTransferEditDTO()
                {
                    OWNER_ID = qdhs.FirstOrDefault().OWNER_ID,
                    TRANSFER_MODE_SC = "OrderTransfer",
                    TRANSFER_TYPE_SC = "Normal",
                    TRANSFER_REASON_SC = "FXHHRKZY",
                    TRANSFER_REASON_DESCR = R("换货入库转移,质检单号") + "：" + group.Key,
                    EXTERNAL_TRANSFER_ID = group.Key,
                    InvTransferDetails = new List<InvTransferDetailEditDTO>()
                };
                List<vinventory> invs = new List<vinventory>();
                foreach (var qdh in qdhs)
                {
                    List<vinventory> inventorys;
                    // A failing check records its message on that history row and skips it; other
                    // rows of the same QC still go ahead.
                    try
                    {
                        //检查
                        CheckQdh(qdh);
                    }
                    catch (Exception ex)
                    {
                        UpdateQdh(qdh.GUID, ex.Message);
                        isErr = true;
                        continue;
                    }
                    // Not null here: CheckQdh has already thrown for any row whose key has no
                    // inventory.
                    inventorys = _inventoryInfos.FirstOrDefault(x => x.InvKey == CommonMethod.GenerateUniqueKey(qdh, ModelMutilKeyFields.InvKeyFields)).Inventorys;

                    InvTransferDetailEditDTO detailEditDTO = new InvTransferDetailEditDTO()
                    {
                        OWNER_ID = qdh.OWNER_ID,
                        SKU_ID = qdh.SKU_ID,
                        FROM_LOT_ATTR01 = qdh.LOT_ATTR01,
                        TO_LOT_ATTR01 = _logicWhDic[qdh.LOT_ATTR01].WHCONFIGLIST_UDF4,
                        TRANSFER_QTY = qdh.QC_QTY,
                        TRD_UDF10 = qdh.GUID,
                    };
                    // Copies the inventory key fields from the QC row into both the FROM_-prefixed
                    // and the TO_-prefixed fields of the detail.
                    AutoMapper.Extend(detailEditDTO, qdh, includeFields: ModelMutilKeyFields.InvKeyFields, prefix: "FROM_");
                    AutoMapper.Extend(detailEditDTO, qdh, includeFields: ModelMutilKeyFields.InvKeyFields, prefix: "TO_");
                    // The same inventory rows are added once per QC row that matched their key, so
                    // the list can hold repeats.
                    invs.AddRange(inventorys);
                    invtransfer.InvTransferDetails.Add(detailEditDTO);
                }
                // A QC group whose rows all failed produces no transfer.
                if (!invtransfer.InvTransferDetails.IsEmpty())
                {
                    _invtransfetInfos.Add(new InvtransfetInfo(invtransfer, invs));
                }
            }
            if (isErr)
            {
                // Commits the pending error marks on the history rows at this point.
                AppServiceCommon.Commit(this);
            }
        }
        /// <summary>
        /// 检查
        /// </summary>
        /// <param name="qdh"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckQdh(QcResultInfo qdh)
        {
            // Checks run in order, and the first failure's message is what UpdateQdh stores.
            if (qdh.LOT_ATTR01.IsNullOrEmpty())
            {
                throw new BusinessException(R("批次属性01为空"));
            }
            // LOT_ATTR01 has to match a LOGIC_CODE, and that warehouse needs a non-empty UDF4 to
            // serve as the transfer's target attribute.
            if (_logicWhDic.IsEmpty() || !_logicWhDic.ContainsKey(qdh.LOT_ATTR01))
            {
                throw new BusinessException(R("批次属性01没有匹配到逻辑仓"));
            }
            else if (_logicWhDic[qdh.LOT_ATTR01].WHCONFIGLIST_UDF4.IsNullOrEmpty())
            {
                throw new BusinessException(R("批次属性01匹配到的逻辑仓的UDF4为空"));
            }
            var invInfo = _inventoryInfos.FirstOrDefault(x => x.InvKey == CommonMethod.GenerateUniqueKey(qdh, ModelMutilKeyFields.InvKeyFields));
            if (invInfo == null)
            {
                throw new BusinessException(R("没有匹配到库存"));
            }
            // Example: a key has 10 available and two QC rows of 6 each. The first passes and
            // leaves 4; the second fails with the shortage message.
            if (invInfo.AvailableQty < qdh.QC_QTY)
            {
                throw new BusinessException(R("库存可用量小于质检结果量"));
            }
            // The balance is shared by all QC rows with the same key, so a row that passes takes
            // its quantity away from later rows.
            invInfo.AvailableQty = invInfo.AvailableQty - qdh.QC_QTY.Value;
        }

        /// <summary>
        /// 更新qc_detail_history
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="errorMsg"></param>
        private void UpdateQdh(string guid, string errorMsg = "")
        {
            // An empty message marks the row done with UDF5 'Y', which the query then leaves out.
            // Any message sets 'N' and stores the text in UDF6.
            var model = new qc_detail_history()
            {
                UDF5 = errorMsg.IsNullOrEmpty() ? "Y" : "N",
                UDF6 = errorMsg
            };
            // Targets the history row whose GUID equals the given value.
            UnitOfWorkWrap.BatchUpdate(new QueryModel()
            {
                Items = new List<ConditionItem>() { new ConditionItem() { Field = nameof(qc_detail_history.GUID), Method = QueryMethod.Equal, Value = guid } }
            }, model);
        }

        /// <summary>
        /// 标记明细对应的质检结果已处理
        /// </summary>
        /// <param name="detail"></param>
        private void CompleteQdh(InvTransferDetailEditDTO detail)
        {
            // Marks the source history row done, then clears TRD_UDF10 so the GUID does not stay
            // on the transfer detail.
            UpdateQdh(detail.TRD_UDF10, "");
            detail.TRD_UDF10 = null;
        }
    }

    /// <summary>
    /// 调整数据
    /// </summary>
    public class InvtransfetInfo
    {
        /// <summary>
        /// Pairs a transfer order with the inventory rows collected for its lines.
        /// </summary>
        public InvtransfetInfo(InvTransferEditDTO invtransfer, List<vinventory> inventorys)
        {
            Invtransfer = invtransfer;
            Inventorys = inventorys;
        }

        /// <summary>
        /// 库移
        /// </summary>
        public InvTransferEditDTO Invtransfer { get; set; }
        /// <summary>
        /// 库存
        /// </summary>
        public List<vinventory> Inventorys { get; set; }
    }
    /// <summary>
    /// 质检结果数据
    /// </summary>
    public class QcResultInfo
    {
        /// <summary>
        /// Filled by column name from GetDataSql; GUID identifies the qc_detail_history row.
        /// </summary>
        public string GUID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string QC_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal? RECEIPT_LINE_ID { get; set; }
        public string LOT { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string CASE_ID { get; set; }
        /// <summary>
        /// Quantity to move; CheckQdh compares it with the key's remaining balance.
        /// </summary>
        public decimal? QC_QTY { get; set; }
        public string LOT_ATTR01 { get; set; }
    }
    /// <summary>
    /// 库存数据
    /// </summary>
    public class InventoryInfo
    {
        /// <summary>
        /// Key produced by GenerateUniqueKey over the inventory key fields; QC rows are matched to
        /// it by generating the same key.
        /// </summary>
        public string InvKey { get; set; }
        /// <summary>
        /// 可用量
        /// </summary>
        public decimal AvailableQty { get; set; }
        /// <summary>
        /// 库存
        /// </summary>
        public List<vinventory> Inventorys { get; set; }
    }
}
