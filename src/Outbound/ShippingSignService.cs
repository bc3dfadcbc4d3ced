/*
 * Creates, edits, reads and deletes shipping sign detail records. The constructor keeps the
 * signed-in user, the repository and the unit of work resolved from the context. Create and edit
 * take the same steps: check required ids, load the record by the DTO's Id into signDetail, check
 * that it is absent or present, fill the defaults, map and auto-fill. An insert is only queued in
 * the unit of work, an edit goes through the repository, and each delete method commits the unit
 * of work itself. Because signDetail and id carry state from one step to the next, these steps
 * must run in this order.
 */
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Aviation;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库签收服务接口
    /// </summary>
    public partial class ShippingSignService : IShippingSignService
    {
        /// <summary>
        /// 上下文
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// 基础服务
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// wms工作单元
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// The constructor already fills the field from the context, so a new wrapper is built here
        /// only if resolving gave null.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> UnitOfWork => unitOfWork ??= new UnitOfWorkWrap<scmwmsContext>();
        /// <summary>
        /// 基础服务
        /// </summary>
        private BaseService baseService;
        /// <summary>
        /// The base service is created on first use and is used here only to auto-fill entity
        /// fields.
        /// </summary>
        private BaseService BaseService => baseService ??= new BaseService();

        /// <summary>
        /// 签收详情
        /// </summary>
        private shipping_sign_detail signDetail;

        /// <summary>
        /// ID
        /// </summary>
        private int id;

        /// <summary>
        /// 用户信息
        /// </summary>
        private DTO_LOGIN_USER_INFO user;

        /// <summary>
        /// 签收详情列表
        /// </summary>
        private List<shipping_sign_detail> signDetails;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity">上下文</param>
        /// <param name="repo">REPO</param>
        public ShippingSignService(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            // The user is read once at construction, and SetDefault takes the default signer from
            // this value.
            this.user = UserContext.GetLoginUser();
            this.repo = repo;
            this.unity = unity;
            // The request's unit of work, which its caller commits (as ShippingPackingServiceAbstract takes its own).
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        /// <summary>
        /// 查询出库签收详情
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        /// <returns>返回 出库签收详情列表</returns>
        public List<shipping_sign_detail> SearchDetail(SearchParameters searchParameters)
        {
            return repo.GetByPage<shipping_sign_detail>(searchParameters).ToList();
        }

        /// <summary>
        /// 根据出库单号查找出库签收详情列表
        /// </summary>
        /// <param name="orderId">出库单号</param>
        /// <returns>返回 出库签收详情列表</returns>
        public List<shipping_sign_detail> GetDetails(string orderId)
        {
            return repo.GetByQuery<shipping_sign_detail>(n => n.SHIPPING_ORDER_ID == orderId, true, false);
        }

        /// <summary>
        /// 根据出库履历Id查询签收详情
        /// </summary>
        /// <param name="hisId">出库履历Id</param>
        /// <returns>返回签收详情列表</returns>
        public List<shipping_sign_detail> GetDetailsByHistory(string hisId)
        {
            return repo.GetByQuery<shipping_sign_detail>(n => n.SHIPPING_HISTORY_ID == hisId, true, false);
        }

        /// <summary>
        /// 根据Id查出库签收详情
        /// </summary>
        /// <param name="id">ID</param>
        /// <returns>返回签收详情实体</returns>
        public shipping_sign_detail GetDetail(int id)
        {
            return repo.GetByID<shipping_sign_detail>(id);
        }

        /// <summary>
        /// 初始化出库签收详情Model
        /// </summary>
        /// <param name="id">ID</param>
        public void InitDetail(int id)
        {
            // The id is kept so that CheckAleadyExist and CheckExist can name it in their
            // messages, even when no record was found.
            this.id = id;
            this.signDetail = GetDetail(id);
        }

        /// <summary>
        /// The defaults of a sign detail before it is saved: the signed-in user signs now where the caller names no
        /// signer or date (as ShippingSignAppService's sign details are made).
        /// </summary>
        private void SetDefault(ShippingSignDetailEditDTO sign)
        {
            if (string.IsNullOrEmpty(sign.SIGNER))
            {
                sign.SIGNER = user.UserID;
            }
            sign.SIGN_DATE ??= System.DateTime.Now;
        }

        /// <summary>
        /// 创建签收详情
        /// </summary>
        /// <param name="sign">签收详情实体</param>
        /// <returns>返回签收详情ID</returns>
        public int CreateDetail(ShippingSignDetailEditDTO sign)
        {
            // The required ids are checked before any database read, so a DTO without them fails
            // before the lookup.
            CheckReqired(sign);
            InitDetail(sign.Id);
            // Creating with an Id that already has a record throws: sign.Id 5 with record 5
            // present gives "Id[5]已存在".
            CheckAleadyExist();
            SetDefault(sign);
            // A new entity is mapped here in place of the null left by InitDetail, after
            // SetDefault has filled the signer and date.
            signDetail = WmsAutoMapper.Mapper.Map<ShippingSignDetailEditDTO, shipping_sign_detail>(sign);
            CommonMethod.ConvertNULL(signDetail, true);
            BaseService.AutoFillModelData(signDetail);
            // The insert is only queued here; it is saved when the unit of work is committed, for
            // example by a later delete call on this instance.
            UnitOfWork.Insert<shipping_sign_detail>(signDetail);
            // This returns the Id from the DTO as it was passed in.
            return sign.Id;
        }

        /// <summary>
        /// 修改签收详情
        /// </summary>
        /// <param name="sign">签收详情实体</param>
        public void EditDetail(ShippingSignDetailEditDTO sign)
        {
            CheckReqired(sign);
            InitDetail(sign.Id);
            CheckExist();
            SetDefault(sign);
            // The mapping writes onto the loaded entity so the update keeps its identity.
            WmsAutoMapper.Mapper.Map<ShippingSignDetailEditDTO, shipping_sign_detail>(sign, signDetail);
            CommonMethod.ConvertNULL(signDetail, true);
            BaseService.AutoFillModelData(signDetail);
            // The edit is saved through the repository, not through the unit of work that holds
            // queued inserts.
            repo.Update<shipping_sign_detail>(signDetail);
        }

        /// <summary>
        /// 根据出库单号删除出库签收详情
        /// </summary>
        /// <param name="orderId">出库单号</param>
        public void DeleteDetails(string orderId)
        {
            var items = GetDetails(orderId);
            // With no matching rows the delete is skipped, but the commit still runs and saves
            // anything already queued in the unit of work.
            if (items.Count > 0)
            {
                UnitOfWork.Delete<shipping_sign_detail>(items);
            }
            UnitOfWork.Commit();
        }

        /// <summary>
        /// 根据出库履历Id物理删除签收详情
        /// </summary>
        /// <param name="hisId">出库履历Id</param>
        public void DeleteDetailsByHistory(string hisId)
        {
            var items = GetDetailsByHistory(hisId);
            if (items.Count > 0)
            {
                UnitOfWork.Delete<shipping_sign_detail>(items);
            }
            UnitOfWork.Commit();
        }

        /// <summary>
        /// 根据出库签收详情ID删除出库签收详情
        /// </summary>
        /// <param name="id">出库签收详情ID</param>
        public void DeleteDetail(int id)
        {
            // A missing id throws through CheckExist before anything is deleted or committed.
            InitDetail(id);
            CheckExist();
            UnitOfWork.Delete<shipping_sign_detail>(signDetail);
            UnitOfWork.Commit();
        }

        /// <summary>
        /// 检查必填项
        /// </summary>
        /// <param name="order">出库签收编辑DTO</param>
        private void CheckReqired(ShippingSignDetailEditDTO order)
        {
            // The history id is checked first, so when both ids are empty the message names
            // SHIPPING_HISTORY_ID.
            if (string.IsNullOrEmpty(order.SHIPPING_HISTORY_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}不能为空"), Quantum.FrameWorkCore.WebUI.C.R("SHIPPING_HISTORY_ID")));
            }
            if (string.IsNullOrEmpty(order.SHIPPING_ORDER_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}不能为空"), Quantum.FrameWorkCore.WebUI.C.R("SHIPPING_ORDER_ID")));
            }
        }

        /// <summary>
        /// 检查是否已存在
        /// </summary>
        private void CheckAleadyExist()
        {
            // A non-null signDetail after InitDetail means the requested Id is already taken.
            if (signDetail != null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]已存在"), Quantum.FrameWorkCore.WebUI.C.R("Id"), id));
            }
        }

        /// <summary>
        /// 检查是否存在
        /// </summary>
        private void CheckExist()
        {
            if (signDetail == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]不存在或已删除"), Quantum.FrameWorkCore.WebUI.C.R("Id"), id));
            }
        }
    }
}
