/*
 * Drives SKU-lot quality checks on a receipt in two passes. GetQcDetailedInfo registers the
 * receipt with the QC service and the receipt cache, lets the subclass create QC lines, then reads
 * the QC lines and returns totals per owner and SKU. SetQcConfirmInfo loads the QC order, its
 * lines for one SKU and their packs into instance fields. QcOnKeyConfirm then converts the entered
 * quantities to basic units and checks them against what is still unchecked. It spreads them over
 * the lines as history rows and commits them, together with the QC service's confirm, in one
 * batch. Because these calls share instance state, their order matters.
 */
using Dapper;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework.EFEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Base;
using Quantum.FrameWorkCore.CommonMethod;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebApi;
using SCM.Contract.Mobile.MobileModel.MobileODataModel;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CommonService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.Qc;
using SCM.WMS7.Service.Outbounds.WaveAndAllocatePick;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.SkuLotQc
{
    public abstract partial class SkuLotQcBaseProcessService : AppServiceBase, ISkuLotQcProcessService
    {

        protected IQcProcessService _qcService;
        protected ReceiptQcAppService _receiptQcAppService;
        protected CrudRepositoryBase _repo;
        protected CacheReceiptRelatedData _receiptRelatedData;
        protected scmwmsContext _dbContext;

        protected SkuLotQcBaseProcessService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // Flow is abstract and is read here in the base constructor, before any subclass
            // constructor body runs, so an override must return its value without relying on the
            // subclass's own fields.
            _qcService = unity.Resolve<IQcProcessService>(Flow);
            _receiptQcAppService = unity.Resolve<ReceiptQcAppService>();
            _repo = unity.Resolve<CrudRepositoryBase>();
            _receiptRelatedData = unity.Resolve<CacheReceiptRelatedData>();
            _dbContext = unitOfWork.DataContext;
        }
        /// <summary>
        /// 业务流程 收货 入库
        /// </summary>
        public abstract string Flow { get; }
        #region  私有字段
        /// <summary>
        /// 收货或入库单Id
        /// </summary>
        private string _receiptId;
        /// <summary>
        /// 质检单Id
        /// </summary>
        private string _qcId;
        /// <summary>
        /// SKU
        /// </summary>
        private string _skuId;
        /// <summary>
        /// 质检数据
        /// </summary>
        private List<SkuLotQcConfirmDTO> _qcConfirmDatas;
        /// <summary>
        /// 登录用户
        /// </summary>
        private DTO_LOGIN_USER_INFO _loginUser;
        /// <summary>
        /// 实体数据：质检单
        /// </summary>
        private qc _qc;

        /// <summary>
        /// 实体数据：质检单明细
        /// </summary>
        private List<qc_detail> _qcDetails;
        private List<pack_detail> _packDetails;
        /// <summary>
        /// 基本单位包装明细
        /// </summary>
        Dictionary<string, pack_detail> _basicPackDetailsDic;

        #endregion

        #region 空接收、收货、质检、入库  公共函数
        /// <summary>
        /// 查询单据的收货过账明细，用于质检
        /// </summary>
        /// <param name="search"></param>
        public abstract List<ReceiptQueryDTO> GetOrderData(SearchParameters search, string sqlWhere = null);
        /// <summary>
        /// 创建质检单
        /// </summary>
        protected abstract void CreateQc();
        /// <summary>
        /// 质检单
        /// </summary>
        protected qc Qc
        {
            get
            {
                return _qc;
            }
        }
        /// <summary>
        /// 质检单明细
        /// </summary>
        protected List<qc_detail> QcDetails
        {
            get
            {
                return _qcDetails;
            }
        }
        /// <summary>
        /// 当前登陆用户
        /// </summary>
        protected DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // Fetched from the session on first use and then reused for the rest of this
                // instance's life.
                if (_loginUser == null)
                    _loginUser = UserSession.UserContext.GetLoginUser();
                return _loginUser;
            }
        }
        /// <summary>
        /// 设置收货ID
        /// </summary>
        private void SetReceiptId(string receiptId)
        {
            // An empty id returns before anything is stored, so any earlier receipt id, QC service
            // state and cache registration stay in force.
            if (receiptId.IsNullOrEmpty())
                return;
            _receiptId = receiptId;
            // The QC service and the receipt cache are both keyed to this receipt here; the
            // subclass's CreateQc reads the cache registered on the next line.
            _qcService.Init(receiptId);
            _receiptRelatedData.Register(_receiptId);
        }
        /// <summary>
        /// 设置质检Id
        /// </summary>
        private void SetQcId(string qcId)
        {
            _qcId = qcId;
        }
        /// <summary>
        /// 依据表特性动态生产where筛选
        /// </summary>
        protected QueryModel GetQueryModelByModel<T>(SearchParameters search) where T : class
        {
            QueryModel queryModel = new QueryModel();
            // A null search or a null QueryModel yields a new model with no conditions added.
            if (search?.QueryModel == null)
                return queryModel;
            // Keeps only conditions whose Field names a public property of T, found by
            // case-sensitive reflection, so conditions that belong to other tables are dropped.
            queryModel.Items = search.QueryModel.Items.Where(x => typeof(T).GetProperty(x.Field) != null).ToList();
            return queryModel;
        }

        /// <summary>
        /// 查询质检单
        /// </summary>
        private void GetQc()
        {
            _qc = _repo.GetByID<qc>(_qcId);
        }
        /// <summary>
        /// 查询质检明细单
        /// </summary>
        private void GetQcDetailQuery(Expression<Func<qc_detail, bool>> expression = null)
        {
            // Always limited to the current _qcId. _skuId is an instance field, so a SKU set
            // earlier by SetQcConfirmInfo on the same instance still narrows later queries,
            // including the one in GetQcDetailedInfo.
            var qcDetailIQueryable = _repo.GetQueryableByQuery<qc_detail>(x => x.QC_ID == _qcId);
            if (_skuId.IsNotNullOrEmpty())
                qcDetailIQueryable = qcDetailIQueryable.Where(x => x.SKU_ID == _skuId);
            if (expression != null)
                qcDetailIQueryable = qcDetailIQueryable.Where(expression);
            _qcDetails = qcDetailIQueryable.ToList();
        }
        #endregion

        #region  SkuLot 质检处理相关
        /// <summary>
        /// 获取质检明细
        /// </summary>
        /// <param name="receiptId">收货ID</param>
        /// <returns></returns>
        public List<SkuLotQcDetalQueryDTO> GetQcDetailedInfo(string receiptId)
        {
            SetReceiptId(receiptId);
            // 创建质检单，更新待质检数量
            CreateQc();
            // The QC id comes from the QC service's order, which CreateQc may have just filled, so
            // CreateQc must run before this line.
            SetQcId(_qcService.Order.QC_ID);
            GetQcDetailQuery();
            if (StringHelper.IsEmpty(QcDetails))
                return new List<SkuLotQcDetalQueryDTO>();
            // Lines are merged per owner and SKU: other fields are copied from the first line,
            // quantities are summed, and WAIT_QC_QTY is QC_QTY reduced by QCD_QTY via
            // GetDecReduce. Example: lines with QC 10/QCD 4 and QC 5/QCD 5 give QC 15, QCD 9 and
            // wait 6.
            var skuLotQcDetalQueryDTOs = QcDetails.GroupBy(x => new { x.OWNER_ID, x.SKU_ID }).Select(x =>
            {
                var qcDetalDTO = new SkuLotQcDetalQueryDTO();
                qcDetalDTO.Extend<SkuLotQcDetalQueryDTO, qc_detail>(x.FirstOrDefault());
                qcDetalDTO.QC_QTY = x.Sum(b => b.QC_QTY);
                qcDetalDTO.QCD_QTY = x.Sum(c => c.QCD_QTY);
                qcDetalDTO.GOOD_QTY = x.Sum(d => d.GOOD_QTY);
                qcDetalDTO.DAMAGE_QTY = x.Sum(e => e.DAMAGE_QTY);
                qcDetalDTO.WAIT_QC_QTY = qcDetalDTO.QC_QTY.GetDecReduce(qcDetalDTO.QCD_QTY);
                return qcDetalDTO;
            }).ToList();
            //模板详细信息扩展
            this.AddExtension("LotTemplateDetailQueryDTO", skuLotQcDetalQueryDTOs);
            // Rows with the most still to check come first.
            return skuLotQcDetalQueryDTOs.OrderByDescending(x => x.WAIT_QC_QTY).ToList();
        }
       

        /// <summary>
        /// 设置质检确认信息
        /// </summary>
        public void SetQcConfirmInfo(string qcId, string skuId, List<SkuLotQcConfirmDTO> QcConfirmDatas)
        {
            _qcId = qcId;
            _skuId = skuId;
            _qcConfirmDatas = QcConfirmDatas;
            // QcOnKeyConfirm works from the data loaded here; without this call first, its QC
            // order, lines and packs are not set on this instance.
            InitData();
        }
        #region  初始化数据
        /// <summary>
        /// Loads the QC order, its lines (of the SKU being confirmed) and their packs for the confirm.
        /// </summary>
        void InitData()
        {
            GetQc();
            GetQcDetailQuery();
            // Packs are loaded after the lines because only the PACK_IDs of the loaded lines are
            // fetched.
            LoadPackDetails();
        }

        /// <summary>
        /// Runs the DTO extensions named over the rows (as the other services' AddExtension do).
        /// </summary>
        private void AddExtension<T>(string extension, List<T> data)
        {
            if (!string.IsNullOrEmpty(extension))
            {
                // Each extension the factory creates for the name enriches the same list in place
                // through the repository.
                foreach (var soe in new SCM.WMS7.Service.Common.DTOExtenstion.DTOExtensionDefaultFactory().CreateInstance<T>(extension))
                {
                    soe.Extend(_repo, data);
                }
            }
        }

        /// <summary>
        /// Runs once the confirm is committed; a flow that must act after the commit overrides it.
        /// </summary>
        protected virtual void AfterCommit()
        {
        }

        /// <summary>
        /// 加载包装信息，优化后的该函数只运行计算数量只需调用一次
        /// </summary>
        void LoadPackDetails()
        {
            //计算转换后的质检数量，货位和批次修改较少，可以进行优化
            var packIds = QcDetails.Select(x => x.PACK_ID).Distinct();
            _packDetails = _repo.GetByQuery<pack_detail>(x => packIds.Contains(x.PACK_ID));
            // Only level-1 rows go into the basic-unit lookup; two level-1 rows for one pack make
            // ToDictionary throw, and a pack with none fails later in GetBasicPaceDetailQty.
            _basicPackDetailsDic = _packDetails.Where(x => x.PACK_LEVEL == "1").ToDictionary(x => x.PACK_ID, y => y);
        }
        #region 包装数量计算
        /// <summary>
        /// 获取基本单位的数量
        /// </summary>
        private decimal GetBasicPaceDetailQty(string packId)
        {
            // Throws unless the pack has a level-1 row with a positive PACK_QTY, so every
            // conversion to basic units depends on that row.
            if (_basicPackDetailsDic.IsEmpty() || !_basicPackDetailsDic.ContainsKey(packId) || _basicPackDetailsDic[packId] == null || _basicPackDetailsDic[packId].PACK_QTY <= 0)
                throw new BusinessException($"包装{packId}未维护基本单位");
            return _basicPackDetailsDic[packId].PACK_QTY.Value;
        }
        /// <summary>
        /// 将传入的包装数转换为基本单位数量
        /// </summary>
        /// <param name="packId">包装ID</param>
        /// <param name="uomId">单位</param>
        /// <param name="qty">数量</param>
        /// <returns></returns>
        private decimal ConvertPackQty(string packId, string uomId, decimal qty, bool IsConvertBasic = true)
        {
            // A zero, negative or unit-less quantity counts as 0 rather than failing, so an empty
            // damage or concession entry passes through as nothing.
            if (qty <= 0 || uomId.IsNullOrEmpty())
                return 0;
            pack_detail packDetail = _packDetails.FirstOrDefault(y => y.PACK_ID == packId && y.UOM_ID == uomId);
            if (packDetail == null)
            {
                throw new BusinessException($"包装{packId}未查询到单位为{uomId}的包装明细");
            }
            if (packDetail.PACK_QTY == null || packDetail.PACK_QTY <= 0)
                throw new BusinessException($"包装{packId}单位{uomId}包装数量维护有误");
            // Without basic conversion, qty is only divided by this unit's PACK_QTY.
            if (IsConvertBasic == false)
                return qty.GetDecDivide(packDetail.PACK_QTY);
            // The unit's PACK_QTY is divided by the level-1 PACK_QTY and then multiplied by qty.
            // Example: a unit with PACK_QTY 12 over a level-1 PACK_QTY of 1 turns 3 into 36.
            return packDetail.PACK_QTY.GetDecDivide(GetBasicPaceDetailQty(packId)).GetDecMultiply(qty);
        }
        #endregion
        /// <summary>
        /// 校验质检数据
        /// </summary>
        private void ValidateQcData()
        {
            //获取质检量（质检量计算已转换为基本单位数量）
            _qcConfirmDatas.ForEach(x => { x.GOOD_QTY = ConvertPackQty(x.PACK_ID, x.GOOD_QTY_UOM_ID, x.GOOD_QTY.GetDecValue()); x.DAMAGE_QTY = ConvertPackQty(x.PACK_ID, x.DAMAGE_QTY_UOM_ID, x.DAMAGE_QTY.GetDecValue()); x.CONCESSION_QTY = ConvertPackQty(x.PACK_ID, x.CONCESSION_QTY_UOM_ID, x.CONCESSION_QTY.GetDecValue()); });
            //待质检量
            var qcInfoQtys = _qcConfirmDatas.ToDictionary(x => CommonMethod.GenerateUniqueKey(x.LOC, x.LOT), y => y.GOOD_QTY.GetDecPlus(y.DAMAGE_QTY, y.CONCESSION_QTY));
            //可质检量
            var qcDetailQtys = QcDetails.GroupBy(x => CommonMethod.GenerateUniqueKey(x.LOC, x.LOT)).ToDictionary(x => x.Key, y => y.Sum(z => z.QC_QTY.GetDecReduce(z.QCD_QTY)));
            // The entered quantities are overwritten in place with basic-unit values, which
            // GenrateQcDetailHistorys later reads. Each LOC and LOT pair may appear only once in
            // the confirm data, because ToDictionary throws on a repeat. Example: good 10, damage
            // 2 and no concession for one pair give 12. If its lines still have 8 and 5 unchecked
            // (13), the check passes, while 14 would throw.
            foreach (var c in qcInfoQtys)
            {
                if (!qcDetailQtys.Keys.Contains(c.Key))
                    throw new BusinessException($"质检单{_qc.QC_ID}货位|批次：{c.Key}的质检明细不存在");
                if (c.Value > qcDetailQtys[c.Key])
                    throw new BusinessException($"质检单{_qc.QC_ID}货位|批次：{c.Key}的待质检量大于剩余未质检量");
            }
        }
        /// <summary>
        /// 生成质检确认结果
        /// </summary>
        /// <param name="qcQty">质检数量</param>
        /// <param name="qcResult">质检结果</param>
        /// <param name="qdhs">质检历史表集合</param>
        /// <param name="detailList">质检数据集合</param>
        /// <param name="qcReason">让步原因</param>
        private void GenrateQcHistorys(decimal qcQty, string qcResult, List<qc_detail_history> qdhs, List<qc_detail> detailList, string qcReason = null)
        {
            // The filter is evaluated again for each line as the loop runs. Earlier calls in the
            // same confirm have already raised QCD_QTY, so lines filled by the good quantity are
            // skipped by the damage and concession passes.
            foreach (var detail in detailList.Where(x => x.QC_QTY > x.QCD_QTY))
            {
                // Stops once the quantity is spent; ValidateQcData has already capped each LOC and
                // LOT total at the remaining quantity of its lines.
                if (qcQty == 0)
                    return;
                var qclHistory = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(detail);
                qclHistory.Extend(detail, "TO_");
                qclHistory.QC_LINE_ID = detail.LINE_ID;
                qclHistory.IS_SKIP_QC = "N";
                qclHistory.QC_BY = LoginUser.UserID;
                qclHistory.QC_DATE = DateTime.Now;
                qclHistory.EXTERNAL_RECEIPT_ID = Qc.EXTERNAL_RECEIPT_ID;
                qclHistory.QC_HISTORY_FROM = "10";
                qclHistory.QC_RESULT_SC = qcResult;
                qclHistory.STATUS_SC = QcStatus.Processing;
                if (qcReason.IsNotNullOrEmpty())
                    qclHistory.CONCESSION_REASON = qcReason;
                // Each line takes at most its own remaining quantity. Example: 8 good over lines
                // with 5 and 10 open gives 5 to the first line and 3 to the second; a following 4
                // damage then skips the first line and takes 4 from the second.
                var tmpqcQty = Math.Min(qcQty, detail.QC_QTY.GetDecReduce(detail.QCD_QTY));
                qclHistory.QC_QTY = tmpqcQty;
                //更新质检明细的已质检数量，被拒收的进行拒收数量的累计
                detail.QCD_QTY += tmpqcQty;
                // Only "OK" counts as good. Concession is also passed in as "OK", so it adds to
                // GOOD_QTY, and any other result adds to DAMAGE_QTY.
                if (qcResult == "OK")
                {
                    detail.GOOD_QTY += tmpqcQty;
                }
                else
                {
                    detail.DAMAGE_QTY += tmpqcQty;
                }
                qcQty = qcQty - tmpqcQty;
                qclHistory.ConvertNULL(true);
                qclHistory.AutoFillModelData(this.Unity, true);
                qclHistory.CheckQty();
                qdhs.Add(qclHistory);
                // 更新质检明细单
                UpdateQcDetail(detail);
            }
        }
        /// <summary>
        /// 更新质检单明细
        /// </summary>
        /// <param name="qd">明细单</param>
        /// <param name="updateDetailUdfFields">自定义更新字段</param>
        private void UpdateQcDetail(qc_detail qd, List<string> updateDetailUdfFields = default)
        {
            // Without a field list, only the quantities, status and update stamps are written.
            if (updateDetailUdfFields == null)
                updateDetailUdfFields = new List<string>() { "QCD_QTY", "GOOD_QTY", "DAMAGE_QTY", "QC_STATUS_SC", "UPDATED_BY", "UPDATED_DATE" };
            qd.UPDATED_BY = LoginUser.UserID;
            qd.UPDATED_DATE = DateTime.Now;
            qd.QC_STATUS_SC = QcStatus.Processing;
            var entityData = new qc_detail();
            // A fresh entity receives just the listed fields, so the batch update touches only
            // those columns of the row matched by QC_ID and LINE_ID. The in-memory line keeps the
            // new stamps and the Processing status as well.
            entityData.Extend(qd, updateDetailUdfFields.ToArray(), null);
            UnitOfWorkWrap.BatchUpdate(new QueryModel
            {
                Items =
                  new List<ConditionItem>() {
                                new ConditionItem(){  Field= "QC_ID", Method= QueryMethod.Equal, Value = qd.QC_ID },
                                new ConditionItem(){  Field= "LINE_ID", Method= QueryMethod.Equal,   Value = qd.LINE_ID}
                  }
            }, entityData);
        }
        /// <summary>
        /// 生成质检单历史
        /// </summary>
        private List<qc_detail_history> GenrateQcDetailHistorys()
        {
            // Good, damage and concession run in that order over the same lines, matched by exact
            // LOC and LOT, so they share the lines' remaining quantity. ValidateQcData must run
            // first, because it fills the GOOD_QTY and DAMAGE_QTY values read here through Value.
            return _qcConfirmDatas.SelectMany(x =>
            {
                List<qc_detail_history> qdhs = new List<qc_detail_history>();
                var detailList = QcDetails.Where(y => y.LOC == x.LOC && y.LOT == x.LOT).ToList();
                //分拣量处理
                GenrateQcHistorys(x.GOOD_QTY.Value, "OK", qdhs, detailList);
                //破损处理
                GenrateQcHistorys(x.DAMAGE_QTY.Value, "DAMAGE", qdhs, detailList);
                //让步处理
                GenrateQcHistorys(x.CONCESSION_QTY.GetValueOrDefault(), "OK", qdhs, detailList, x.CONCESSION_REASON);
                return qdhs;
            }).ToList();
        }
        #endregion

        /// <summary>
        /// Subclasses may replace this step. QcOnKeyConfirm calls it after the history rows are
        /// queued and before the commit.
        /// </summary>
        public virtual void QcConfirm(List<qc_detail_history> qcDetailHistorys)
        {
            // The QC service receives the in-memory lines already updated by the history pass,
            // plus the history rows, after SetNotCheckConfirmStatus has been called.
            QcProcessService qcProcessService = _qcService as QcProcessService;
            qcProcessService.SetQcID(Qc.QC_ID);
            qcProcessService.SetNotCheckConfirmStatus();
            qcProcessService.SetConfirmDetails(QcDetails);
            //更新收货数据
            qcProcessService.MainQcConfirm(qcDetailHistorys);
        }
        /// <summary>
        /// 确认质检 onkey
        /// </summary>
        public void QcOnKeyConfirm()
        {
            // 校验数据
            ValidateQcData();
            // 打开批量提交
            UnitOfWorkWrap.ProhibitCommit();
            //构建质检详细信息
            var qcDetailHistorys = GenrateQcDetailHistorys();
            // ProhibitCommit above comes before this insert and before the batch updates issued
            // while the histories were built. All of these writes, plus the QC service's confirm,
            // therefore go through the single AppServiceCommon.Commit below, which is also handed
            // AfterCommit.
            UnitOfWorkWrap.Insert(qcDetailHistorys);
            QcConfirm(qcDetailHistorys);
            AppServiceCommon.Commit(this, AfterCommit);
        }
        #endregion
    }
}
