/*
 * Reads, edits and inserts shipping history data, and every dependency comes from the single work
 * context passed to the constructor, so InitUnity must run before any other member is used. Reads
 * go through the repository by id, by shipping order id or by paged search parameters. Edit runs a
 * fixed chain (required check, Init, existence check, defaults, mapping, update) that shares the
 * order and id fields, so one instance holds one edited row at a time. InsertToShippingHistory
 * batch-inserts receipt serial rows and flags their receipts inside one transaction.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.Storage;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库货物历史信息服务实现
    /// </summary>
    public partial class ShippingHistoryService : BaseService, IShippingHistoryService
    {
        public ShippingHistoryService(IWmsWorkContext unity)
        {
            _unity = unity;
            InitUnity();
        }
        /// <summary>
        /// Fills the model twice: first through CommonMethod with this service's work context and
        /// the flags false and true, then through the base class fill.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity, false, true);
            base.AutoFillModelData(oraModel);
        }

        #region 实现IShippingHistoryService


        public void InsertToShippingHistory(List<receipt_serial_detail> List)
        {

            // If anything throws before transanction.Commit, the transaction is disposed
            // uncommitted and EF Core rolls it back, undoing the insert and any flag updates
            // already run.
            using (IDbContextTransaction transanction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                foreach (var x in List)
                {
                    this.AutoFillModelData(x);
                }
                // An empty list still reaches here and both commits run with no rows; a null list
                // has already thrown in the foreach above.
                _repo.BatchInsert(List.ToArray());
                // Receipt ids keep list order and duplicates, so two rows of one receipt run the
                // same update twice with the same value.
                List<string> ReceiptIds = List.Select(x => x.RECEIPT_ID).ToList();
                // One field map (R_UDF20 set to "Y") is reused for every receipt update below.
                Dictionary<string, string> FieldNames = new Dictionary<string, string>();
                FieldNames.Add("R_UDF20", "Y");
                for (int i = 0; i < ReceiptIds.Count; i++)
                {
                    CommonMethod.ExecuteUpdateSqlCommand(_unitofWork, "receipt_udf", FieldNames, "RECEIPT_ID", ReceiptIds[i]);
                }
                // The unit of work commits first and the explicit transaction last, so both the
                // insert and the updates become permanent together.
                _unitofWork.Commit();
                transanction.Commit();
            }
        }

        public List<shipping_detail_history> SearchShippingHistorys(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            // GetByPage builds the paged query; ToList runs it and returns that page only.
            var query = _repo.GetByPage<shipping_detail_history>(searchParameters);
            return query.ToList();
        }

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="id">出库货物历史ID</param>
        /// <returns>出库货物历史实体</returns>
        public shipping_detail_history Get(string id)
        {
            return _repo.GetByID<shipping_detail_history>(id);
        }

        /// <summary>
        /// Returns every history row of the given shipping order, or an empty list when none match.
        /// </summary>
        public List<shipping_detail_history> Gets(string orderId)
        {
            return _repo.GetByQuery<shipping_detail_history>(n => n.SHIPPING_ORDER_ID == orderId);
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        /// <returns>出库货物历史实体集合</returns>
        public List<shipping_detail_history> Searchs(SearchParameters searchParameters)
        {
            return _repo.GetByPage<shipping_detail_history>(searchParameters).ToList();
        }
        #endregion



        /// <summary>
        /// 根据ID初始化实体
        /// </summary>
        /// <param name="id">id</param>
        public void Init(string id)
        {
            // The id is stored even when no row is found, so CheckExist can name the missing id;
            // order is then null.
            this.id = id;
            order = Get(id);
        }
        /// <summary>
        /// The defaults of an edited shipping history row, as ShippingSignService.SetDefault gives a sign detail: a signed
        /// row (SIGN_QTY above 0) is signed by the signed-in user now where the caller names no signer or date; a row
        /// signed back to nothing keeps the signer and date its caller (ShippingSignAppService) cleared.
        /// </summary>
        private void SetDefault(ShippingDetailHistoryEditDTO editDto)
        {
            // A SIGN_QTY of zero or less leaves SIGNER and SIGN_DATE exactly as the DTO carries
            // them.
            if (editDto.SIGN_QTY > 0)
            {
                if (string.IsNullOrEmpty(editDto.SIGNER))
                {
                    editDto.SIGNER = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().UserID;
                }
                // Only a null date is replaced, so a caller-supplied sign date is kept.
                editDto.SIGN_DATE ??= System.DateTime.Now;
            }
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="editDto">出库货物历史编辑DTO</param>
        public void Edit(ShippingDetailHistoryEditDTO editDto)
        {
            // The DTO is validated before any lookup, and Init must come before CheckExist because
            // CheckExist reads the order and id fields Init sets.
            CheckReqired(editDto);
            Init(editDto.SHIPPING_HISTORY_ID);
            CheckExist();
            SetDefault(editDto);
            // Maps onto the row Init loaded rather than a new entity, so the update writes the
            // existing record.
            WmsAutoMapper.Mapper.Map<ShippingDetailHistoryEditDTO, shipping_detail_history>(editDto, order);
            CommonMethod.ConvertNULL(order, true);
            base.AutoFillModelData(order);
            _repo.Update(order);
        }

        /// <summary>
        /// SHIPPING_ORDER_ID is the only field checked; a null or empty value stops Edit before
        /// anything is loaded.
        /// </summary>
        private void CheckReqired(ShippingDetailHistoryEditDTO order)
        {
            if (string.IsNullOrEmpty(order.SHIPPING_ORDER_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("SHIPPING_ORDER_ID")));
            }
        }

        /// <summary>
        /// 检查实体是否存在
        /// </summary>
        private void CheckExist()
        {
            if (order == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("SHIPPING_ORDER_ID"), id));
            }
        }

        private IWmsWorkContext _unity;
        public CrudRepositoryBase _repo;
        private BaseService baseService;
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        /// <summary>
        /// The row loaded by Init and changed by Edit; null after Init with an unknown id.
        /// </summary>
        private shipping_detail_history order;
        private string id;

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            _repo = _unity.Resolve<CrudRepositoryBase>();
            baseService = _unity.Resolve<BaseService>();
            _unitofWork = _unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
        }

        /// <summary>
        /// 查询发货序列号记录
        /// </summary>
        public List<SCM.WMS7.DTO.Query.ShippingSerialDetailHistoryQueryDTO> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            // BaseDataServiceEx is resolved on each call and maps shipping_serial_detail_history
            // rows to the query DTO for the given search parameters.
            return _unity.Resolve<BaseDataServiceEx>().GetQueryModeList<shipping_serial_detail_history, SCM.WMS7.DTO.Query.ShippingSerialDetailHistoryQueryDTO>(seachParameters);
        }
    }
}
