/*
 * Serves as the base for receipt-detail processors and holds one receipt_detail as the current
 * item. The constructor resolves the repository and unit of work from the context. Callers select
 * a detail with Init, by key or by entity, and subclasses then use Detail, the parent Order and
 * the detail's Udf row. Order and Udf are loaded on first access and cached until the next Init,
 * and CheckExist guards against a missing detail.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Common.Processor.Inbound
{
    /// <summary>
    /// 备货单明细Processor
    /// </summary>
    public partial class InboundDetail: IInboundDetail
    {
        /// <summary>
        /// Kept as protected so subclasses can resolve further services from the same context.
        /// </summary>
        protected IWmsWorkContext _unity;

        public InboundDetail(IWmsWorkContext unity)
        {
            _unity = unity;
            InitByUnity();
        }

        #region 成员变量

        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private BaseService _baseService;
        private receipt _order;
        /// <summary>
        /// Null until Init is called. Order and Udf both read its keys, so using them before Init
        /// throws.
        /// </summary>
        private receipt_detail _detail;
        private receipt_detail_udf _udf;

        #endregion

        #region 访问类成员
        /// <summary>
        /// Loaded lazily from the current detail's RECEIPT_ID and cached; calling Init clears the
        /// cached value.
        /// </summary>
        protected receipt Order
        {
            get
            {
                if (_order == null)
                {
                    _order = GetOrder();
                }
                return _order;
            }
        }

        protected receipt_detail Detail
        {
            get => _detail;
            private set => _detail = value;
        }

        /// <summary>
        /// Re-queries on every access while no UDF row exists, because a null result is never
        /// cached.
        /// </summary>
        protected receipt_detail_udf Udf
        {
            get
            {
                if (_udf == null)
                {
                    _udf = GetUdf();
                }
                return _udf;
            }
        }

        private receipt GetOrder()
        {
            return _repo.GetByID<receipt>(_detail.RECEIPT_ID);
        }
        private receipt_detail_udf GetUdf()
        {
            // A UDF row is keyed by the pair RECEIPT_ID and LINE_ID.
            return _repo.GetByID<receipt_detail_udf>(_detail.RECEIPT_ID, _detail.LINE_ID);
        }

        #endregion

        #region Constractor

        /// <summary>
        /// 当前上下文的工作单元
        /// </summary>
        protected UnitOfWork<scmwmsContext> UnitofWork
        {
            get => _unitofWork;
            private set => _unitofWork = value;
        }

        protected CrudRepositoryBase Repo
        {
            get => _repo;
            private set => _repo = value;
        }

        protected BaseService BaseService
        {
            get => _baseService;
            private set => _baseService = value;
        }

        private void InitByUnity()
        {
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Created directly rather than resolved from the context.
            _baseService = new BaseService();
        }

        #endregion

        /// <summary>
        /// 初始化备货单明细数据-外部生成
        /// </summary>
        public void Init(string receiptId, decimal lineId)
        {
            // Looks up the detail by its composite key, and CheckExist reports the case where the
            // lookup yields nothing.
            Init(_repo.GetByID<receipt_detail>(receiptId, lineId));
        }
        /// <summary>
        /// 初始化备货单明细数据-内部生成
        /// </summary>
        public void Init(receipt_detail detail)
        {
            _detail = detail;
            // Clearing both caches keeps a processor that is reused for another detail from
            // returning the previous detail's order or UDF row.
            _order = null;
            _udf = null;
        }

        protected void CheckExist()
        {
            if (_detail == null)
            {
                // Subclasses call this first so that a missing detail fails with a business
                // message.
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

    }

}
