/*
 * Fills in display names for the source and target owners of an inventory owner-transfer record,
 * and holds two private helpers that start background customs-upload work. The owner refresh loads
 * the record and both owners through the shared repository, writes the names into two user-defined
 * fields, and commits through the unit-of-work wrapper. The login user and session ID are fetched
 * lazily and cached on the instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.PageQuery;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Common;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class BratevioService : IBratevioService
    {
        #region Property

        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private WHConfigQueryDTO _whModel;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private ISkuPackService _skuPackService;
        private CacheOwnerInfo cacheOwnerInfo;

        private IShippingOrderService _orderService;
        public UnitOfWork<scmwmsContext> UnitOfWork { get { return _unitofWork; } }

        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// 登录用户
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // A null result is not cached, so the user context is asked again on the next
                // read.
                if (null == _user)
                {
                    _user = UserContext.GetLoginUser();
                }

                return _user;
            }
        }

        private string _ssid;
        /// <summary>
        /// 登录用户ID
        /// </summary>
        private string UserSSID
        {
            get
            {
                // As with the login user, a null session ID is looked up again on every access.
                if (_ssid == null)
                {
                    _ssid = UserContext.GetUserSessionID();
                }

                return _ssid;
            }
        }

        /// <summary>
        /// 来源单据,目标单据
        /// </summary>
        private InvOtransferEditDTO _order;

        #endregion


        #region 改货主


        /// <summary>
        /// 刷新订单对应的货主名称
        /// </summary>
        /// <param name="otransferId"></param>
        public void FullOtransferOwnerName(string otransferId)
        {
            var order = _repo.GetByID<inv_otransfer>(otransferId);
            // An unknown ID returns quietly without committing anything.
            if (order == null)
            {
                return;
            }

            // Both owner IDs are looked up in a single repository call, and the matching owners
            // are picked out of the result below.
            var idList = new List<string> { order.OWNER_ID, order.TO_OWNER_ID };
            var ownerList = _repo.GetByIDs<owner>(p => p.OWNER_ID, idList, true);
            // If an owner is not found, the field is set to null. For example, if OWNER_ID "A" is
            // found and TO_OWNER_ID "B" is not, OTR_UDF7 gets A's name and OTR_UDF8 is cleared.
            order.OTR_UDF7 = ownerList.FirstOrDefault(p => p.OWNER_ID == order.OWNER_ID)?.OWNER_NAME;
            order.OTR_UDF8 = ownerList.FirstOrDefault(p => p.OWNER_ID == order.TO_OWNER_ID)?.OWNER_NAME;
            _unitOfWorkWrap.Commit();
        }

        #endregion

        #region 异步上传海关清单回写服务
        private void AsyncUploadCallbackTask()
        {
            // The task is discarded, not awaited, so the caller returns before the upload
            // finishes.
            _ = new TaskContextWithWh(_unity).RunAsync((s) =>
            {
                // The service is resolved from the task's own context, not from this instance.
                IReceiptService _service = s.GetService<IReceiptService>();
                _service.UploadOrderToCallbackCustoms();

            });
        }
        #endregion

        #region 异步上传进口海关清单
        private void AsyncUploadTask()
        {
            _ = new TaskContextWithWh(_unity).RunAsync((s) =>
            {
                IReceiptService _service = s.GetService<IReceiptService>();
                _service.UploadOrderToCustoms();

            });
        }
        #endregion

    }
}
