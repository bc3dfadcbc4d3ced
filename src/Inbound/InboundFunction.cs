/*
 * Posts one receipt detail history row, meaning a single receiving transaction, against its
 * receipt line. ExecuteReceiptReceiving updates the line's received quantity and status, derives
 * lot and key lot, and writes an inventory transaction. It then checks the target location through
 * CheckLoc, fills blank fields, applies the owner's default rules and inserts the row. After that
 * it may add a pallet count record, runs the inventory posting and records the last inbound
 * location. The setter methods store per-instance state; SetRecevingOptions must run before
 * receiving for its skip flag to reach CheckLoc.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.Framework.Core.Helper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Applications.ServerSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework.Core.Helper.DataType;
using Quantum.FrameWorkCore.UserSession;

using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.PrintLabel;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;

using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 入库数据处理
    /// </summary>
    public partial class InboundFunction : BaseService
    {
        protected readonly NextNumGenService _nextNumberGenService;
        /// <summary>
        /// Work context handed to the shared auto-fill helper in AutoFillModelData.
        /// ExecuteReceiptReceiving resolves its services from its own unity parameter instead.
        /// </summary>
        protected readonly Quantum.Framework.IWmsWorkContext _unity;
        /// <summary>
        /// 验证规则
        /// </summary>
        public validation_in_rule_detail ValidationInRuleDetail
        {
            // The setter is private, so only members of this class can replace the rule detail.
            get { return _validationInRuleDetail; }
            private set { _validationInRuleDetail = value; }
        }

        /// <summary>
        /// 設置新的 UnitofWork
        /// </summary>
        /// <param name="newUnitofWork"></param>
        public void SetNewUnitofWork(UnitOfWorkWrap<scmwmsContext> newUnitofWork)
        {
            // Only stores the wrapper; ExecuteReceiptReceiving takes its unit of work as a
            // parameter and does not read this field.
            this.newUnitofWork = newUnitofWork;
        }

        /// <summary>
        /// 設置整批收貨的相關數據
        /// </summary>
        /// <param name="relatedData"></param>
        public void SetRelateData(CacheReceiptRelatedData relatedData)
        {
            // Replaces any batch receipt data held by this instance.
            this.receiptRelatedData = relatedData;
        }

        private UnitOfWorkWrap<scmwmsContext> newUnitofWork;
        /// <summary>
        /// ExecuteReceiptReceiving declares a local named repo that hides this field, so the
        /// sku_loc update there uses the repository resolved from that call's context.
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// 整批收貨相關緩存的資料
        /// </summary>
        private CacheReceiptRelatedData receiptRelatedData;

        /// <summary>
        /// 验证规则
        /// </summary>
        private validation_in_rule_detail _validationInRuleDetail;

        private QueryModel putawaySuggestLocFilter;

        private HashSet<string> repUnconfirmLocIds;

        /// <summary>
        /// 自动填充数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // The shared helper fills the model first using _unity. The base class fill then runs
            // on the same object, so where both set a field the base value is the one kept.
            SCM.WMS7.Service.Common.
                CommonMethod.AutoFillModelData(oraModel, this._unity, false, true);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// 收货选项
        /// </summary>
        private ReceiptOptions options;

        /// <summary>
        /// 设置收货选项
        /// </summary>
        public void SetRecevingOptions(ReceiptOptions options)
        {
            // CheckLoc reads these options; while they are null, location validation is never
            // skipped.
            this.options = options;
        }

        /// <summary>
        /// 檢查獲取的庫位是否符合此項收貨明細的規則 
        /// </summary>
        /// <param name="detailmodel"></param>
        /// <param name="rdhmodel"></param>
        /// <param name="loclist"></param>
        /// <param name="_cacheLocInfo"></param>
        private void CheckLoc(receipt_detail detailmodel, receipt_detail_history rdhmodel, List<location> loclist, CacheLocInfo _cacheLocInfo)
        {
            // Skipping needs all three conditions. For example, detail LOC A01, posted LOC A01 and
            // IsSkipLocValidate true returns at once. Posting to B02 with the same options still
            // validates.
            if (detailmodel.LOC == rdhmodel.LOC && this.options != null && this.options.IsSkipLocValidate)
            {
                return;
            }

            //如果是接收到STAGE，则跳过Loc检查，才考虑一个触发的规则（收到暂存库）
            if (!rdhmodel.LOC.Equals("STAGE"))
            {
                // A supplied list takes priority over the cache. If a list is passed but lacks the
                // posted LOC, loc stays null and the posting fails even when the cache knows that
                // location.
                var loc = default(location);
                if (loclist != null)
                {
                    loc = loclist.FirstOrDefault(f => f.LOC == rdhmodel.LOC);
                }
                else
                {
                    loc = _cacheLocInfo.GetLoc(rdhmodel.LOC);
                }

                if (loc == null)
                {
                    // Any posted location that cannot be found stops the whole receipt posting
                    // with a business error.
                    throw new BusinessException(C.R("Processor_DetailProcessor_000017"));
                }

                // LocValidate reports a rule failure as a message; an empty or null message means
                // the location passed.
                var msg = LocValidate(rdhmodel, loc);
                if (!string.IsNullOrEmpty(msg))
                {
                    throw new BusinessException(msg);
                }
            }
        }

        #region 收货程序

        /// <summary>
        /// 执行收货过账
        /// </summary>
        /// <param name="wh"></param>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="receiptmodel"></param>
        /// <param name="detailmodel"></param>
        /// <param name="rdhmodel"></param>
        /// <param name="skumodel"></param>
        /// <param name="lottemplatedetailList"></param>
        /// <param name="validationinrulemodel"></param>
        /// <param name="excessQty"></param>
        private void ExecuteReceiptReceiving(IWmsWorkContext unity
            , UnitOfWork<scmwmsContext> _unitofWork
            , receipt receiptmodel, receipt_detail detailmodel, receipt_detail_history rdhmodel
            , sku skumodel, List<lot_template_detail> lottemplatedetailList, validation_in_rule validationinrulemodel, WHConfigQueryDTO wh = null, decimal excessQty = 0, List<location> loclist = null, ReceivingParameter ReceivingPara = null
            )
        {
            // Every repository comes from the unity parameter, so all reads and writes go through
            // the caller's context rather than this instance's _unity.
            var receipt_processRepository = unity.Resolve<CrudRepository<receipt_process>>();
            var receipt_process_listRepository = unity.Resolve<CrudRepository<receipt_process_list>>();
            var lot_attributeRepository = unity.Resolve<CrudRepository<lot_attribute>>();
            var lot_key_attributeRepository = unity.Resolve<CrudRepository<lot_key_attribute>>();
            var lot_template_detailRepository = unity.Resolve<CrudRepository<lot_template_detail>>();
            var inv_transRepository = unity.Resolve<CrudRepository<inv_trans>>();
            var locationRepository = unity.Resolve<CrudRepository<location>>();
            var receipt_detail_historyRepository = unity.Resolve<CrudRepository<receipt_detail_history>>();
            var sku_lpn_settingRepository = unity.Resolve<CrudRepository<sku_lpn_setting>>();
            var validationInRuleRepository = unity.Resolve<CrudRepository<validation_in_rule>>();
            var _sku_rule_Repository = unity.Resolve<CrudRepository<sku_rule>>();
            var _Owner_Repository = unity.Resolve<CrudRepository<owner>>();
            var receipt_pallets_detailRepository = unity.Resolve<CrudRepository<receipt_pallets_detail>>();
            var repo = unity.Resolve<CrudRepositoryBase>();

            // Built per call and consulted only when no location list is supplied.
            CacheLocInfo _cacheLocInfo = new CacheLocInfo(unity);

            var InvTransRecord = unity.Resolve<InvTransRecord>();
            var commonMethod = unity.Resolve<Inbound.InboundCommonMethod>();

            // 表格明细自定义规则 处理服务
            var _receiptDatailDataDefaultRuleProcessor = unity.Resolve<DataDefaultRuleReceiveDetailProcessor>();


            string userid = UserContext.GetLoginUser().USER_ID;

            // The warehouse is copied from the header before lot derivation and insertion, so both
            // see it.
            rdhmodel.WH_ID = receiptmodel.WH_ID;
            // 这里调整 全部使用 缓存对象进行处理 cacheOwnerInfo
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();

            // Only a blank owner on the history row is filled from the detail; an owner already
            // set is kept.
            if (string.IsNullOrEmpty(rdhmodel.SKU_OWNER_ID))
            {
                rdhmodel.SKU_OWNER_ID = detailmodel.SKU_OWNER_ID;
            }

            // 更新 收货明细 完成数量与收货状态
            UpdateReceiptDetailQtyStatus(unity, detailmodel, rdhmodel, "In", skumodel, validationinrulemodel, excessQty, wh, ReceivingPara);

            // Runs after UpdateReceiptDetailQtyStatus. The supplier-null lot check flag is
            // therefore based on the detail's received quantity as it stands after that update.
            var lot_attribute = CommonMethod.GetCheckLotAndKeyLot(rdhmodel, TransType.IN, "", wh
                    , isSupplierNullCheckLot: detailmodel.RECEIVED_QTY != 0);
            string lotString = string.Empty, keylotString = string.Empty;
            // When no lot attribute is returned, the history row gets empty LOT and KEY_LOT
            // strings rather than null.
            if (lot_attribute != null)
            {
                lotString = lot_attribute.LOT;
                keylotString = lot_attribute.KEY_LOT;
            }
            rdhmodel.LOT = lotString;
            rdhmodel.KEY_LOT = keylotString;

            // The inventory transaction is written before the location and zero-quantity checks
            // below. Its id is stamped on the history row later, after auto-fill, so the fill
            // cannot overwrite it.
            var inv_transID = InvTransRecord.InsertReceiptInvTrans(unity, _unitofWork, detailmodel, rdhmodel);

            // 触发 目标这里 的库位规则 判断
            CheckLoc(detailmodel, rdhmodel, loclist, _cacheLocInfo);


            // 过账数量检查
            if (rdhmodel.RECEIVED_QTY <= 0)
            {
                // "过账数量不能为0，请重新输入"
                throw new BusinessException(C.R("Inbound_000003"));
            }

            // 统一处理多枚举字段类型中为空会报错的问题
            rdhmodel.LPN_ID = string.IsNullOrEmpty(rdhmodel.LPN_ID) ? "N/A" : rdhmodel.LPN_ID;
            // Empty LPN and case ids become N/A, as the comment above says, so enum-style columns
            // never receive an empty value.
            rdhmodel.CASE_ID = string.IsNullOrEmpty(rdhmodel.CASE_ID) ? "N/A" : rdhmodel.CASE_ID;
            // A blank pack id falls back to the receipt line's pack.
            rdhmodel.PACK_ID = string.IsNullOrEmpty(rdhmodel.PACK_ID) ? detailmodel.PACK_ID : rdhmodel.PACK_ID;
            // A pack quantity of zero or less falls back to the line's value. For example, 0 on
            // the history row with 12 on the detail gives 12.
            rdhmodel.PACK_QTY = rdhmodel.PACK_QTY <= 0 ? detailmodel.PACK_QTY : rdhmodel.PACK_QTY;

            // Auto-fill, then the transaction id, then null conversion: this order keeps the id
            // from being overwritten and leaves no nulls before insertion.
            this.AutoFillModelData(rdhmodel);
            rdhmodel.TRANS_ID = inv_transID;
            CommonMethod.ConvertNULL(rdhmodel, true);

            // 设置收货明细的默认值 start
            _receiptDatailDataDefaultRuleProcessor.Init(rdhmodel.OWNER_ID, null);
            // Defaults are applied only when the owner has settings. The row is mapped to a DTO
            // and back, so rdhmodel becomes a new object and every later step uses the defaulted
            // copy.
            if (_receiptDatailDataDefaultRuleProcessor.HasSetting)
            {
                var rdhmodelDto = WmsAutoMapper.Mapper.Map<receipt_detail_history, ReceiptDetailHistoryEditDTO>(rdhmodel);
                _receiptDatailDataDefaultRuleProcessor.SetReceiptDetailHistoryData(rdhmodelDto);
                _receiptDatailDataDefaultRuleProcessor.SetDataDefault(rdhmodelDto);
                rdhmodel = WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, receipt_detail_history>(rdhmodelDto);
            }

            // The row is inserted through the general WMS repository, not through
            // receipt_detail_historyRepository resolved above.
            unity.Resolve<WMSCrudRepository>().Insert(rdhmodel);

            //半托盘检查


            var sku_rule = cacheOwnerInfo.GetSkuRule(rdhmodel.OWNER_ID, rdhmodel.SKU_ID);

            // The SKU rule takes precedence; the owner's inbound rule is used only when the SKU
            // has no rule or its rule id is blank.
            var owner = cacheOwnerInfo.GetOwner(rdhmodel.OWNER_ID);

            if (sku_rule != null && !string.IsNullOrEmpty(sku_rule.VALIDATION_IN_RULE_ID))
            {
                var validationrule = validationInRuleRepository.GetByID(sku_rule.VALIDATION_IN_RULE_ID);

                // Pallet counting is recorded only when the chosen rule sets
                // CALCULATION_SKU_PALLENT to Y and an LPN setting exists for this owner and SKU.
                if (validationrule.CALCULATION_SKU_PALLENT == "Y")
                {

                    var sku_lpn_setting = sku_lpn_settingRepository.Get(s => s.OWNER_ID == rdhmodel.OWNER_ID && s.SKU_ID == rdhmodel.SKU_ID);

                    if (sku_lpn_setting != null)
                    {

                        // The lookup by the history row's GUID means one pallet record per
                        // posting; an existing record is left unchanged.
                        if (receipt_pallets_detailRepository.Get(s => s.GUID == rdhmodel.GUID) == null)
                        {
                            // The pallet count is the received quantity divided by the standard
                            // pallet size enlarged by the tolerance percentage, rounded up. For
                            // example, 250 received with a standard of 100 and tolerance 0 gives
                            // 2.5, which becomes 3.
                            var pallets = new receipt_pallets_detail()
                            {
                                GUID = rdhmodel.GUID,
                                RECEIPT_ID = rdhmodel.RECEIPT_ID,
                                RECEIPT_LINE_ID = rdhmodel.RECEIPT_LINE_ID,
                                LPN_CODE = sku_lpn_setting.LPN_CODE,
                                LPN_NAME = sku_lpn_setting.LPN_NAME,
                                PALLET_QTY = Math.Ceiling((decimal)(rdhmodel.RECEIVED_QTY / (sku_lpn_setting.STANDARD_NUMBER * (1 + sku_lpn_setting.TOLERANCE_RATIO / 100)))),
                                CREATED_BY = rdhmodel.CREATED_BY,
                                CREATED_DATE = rdhmodel.CREATED_DATE,
                                UPDATED_BY = rdhmodel.UPDATED_BY,
                                UPDATED_DATE = rdhmodel.UPDATED_DATE
                            };
                            // The pallet record is auto-filled and null-converted in the same
                            // order as the history row before insertion.
                            this.AutoFillModelData(pallets);
                            CommonMethod.ConvertNULL(pallets, true);
                            receipt_pallets_detailRepository.Insert(pallets);
                        }
                    }
                }
            }
            else
            {
                // This owner-level branch repeats the SKU-level pallet logic using the owner's
                // rule id.
                if (owner != null && !string.IsNullOrEmpty(owner.VALIDATION_IN_RULE_ID))
                {
                    var validationrule = validationInRuleRepository.GetByID(owner.VALIDATION_IN_RULE_ID);
                    if (validationrule.CALCULATION_SKU_PALLENT == "Y")
                    {
                        var sku_lpn_setting = sku_lpn_settingRepository.Get(s => s.OWNER_ID == rdhmodel.OWNER_ID && s.SKU_ID == rdhmodel.SKU_ID);

                        if (sku_lpn_setting != null)
                        {
                            if (receipt_pallets_detailRepository.Get(s => s.GUID == rdhmodel.GUID) == null)
                            {
                                // This uses the same rounded-up pallet formula as the SKU-rule
                                // branch.
                                var pallets = new receipt_pallets_detail()
                                {
                                    GUID = rdhmodel.GUID,
                                    RECEIPT_ID = rdhmodel.RECEIPT_ID,
                                    RECEIPT_LINE_ID = rdhmodel.RECEIPT_LINE_ID,
                                    LPN_CODE = sku_lpn_setting.LPN_CODE,
                                    LPN_NAME = sku_lpn_setting.LPN_NAME,
                                    PALLET_QTY = Math.Ceiling((decimal)(rdhmodel.RECEIVED_QTY / (sku_lpn_setting.STANDARD_NUMBER * (1 + sku_lpn_setting.TOLERANCE_RATIO / 100)))),
                                    CREATED_BY = rdhmodel.CREATED_BY,
                                    CREATED_DATE = rdhmodel.CREATED_DATE,
                                    UPDATED_BY = rdhmodel.UPDATED_BY,
                                    UPDATED_DATE = rdhmodel.UPDATED_DATE
                                };

                                // This is the same fill-then-convert order before insertion.
                                this.AutoFillModelData(pallets);
                                CommonMethod.ConvertNULL(pallets, true);
                                receipt_pallets_detailRepository.Insert(pallets);
                            }
                        }
                    }
                }
            }


            //记录Inventory
            InvTransRecord.ExecuteSpInventory(_unitofWork, rdhmodel, "receipt_detail_history", "Y", InvOperationType.ReceiptReceiving, CommonMethod.GetDecValue(rdhmodel.RECEIVED_QTY));

            //更新Sku Loc表
            var sku_loc = new sku_loc() { OWNER_ID = rdhmodel.OWNER_ID, SKU_ID = rdhmodel.SKU_ID, LAST_IN_LOC = rdhmodel.LOC };
            // Runs after the inventory posting of the received quantity. It records the posted
            // location as the SKU's last inbound location for this owner.
            UpdataSkuLoc(repo, sku_loc);

        }
        #endregion
    }
}
