/*
 * Collects shipping operation log rows in memory and writes them in batch. AddOperationInfoNew
 * builds one row per non-empty order id into a shared list, and InsertOperation writes that list
 * through the repository or a supplied unit-of-work wrapper. Save commits the unit of work and
 * empties the list. The user is taken from the login session on first use unless SetUserInfo
 * supplied one, and the warehouse defaults to the session's current warehouse. Rows are only
 * persisted when InsertOperation runs before Save; Clear or Reset drops pending rows.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.Common;
using Quantum.FrameWorkCore.Cache;
namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库单箱SN操作日志表服务实现
    /// </summary>
    public partial class ShippingOperationService : IShippingOperationService
    {



        #region 构造函数,初始化
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unitofWork">Ioc注入工作单元</param>
        /// <param name="repo"></param>
        /// <param name="unityContainer"></param>
        public ShippingOperationService(UnitOfWork<Model.Models.scmwmsContext> unitofWork, CrudRepositoryBase repo, IWmsWorkContext unityContainer)
        {
            _unitofWork = unitofWork;
            _repo = repo;
            _unityContainer = unityContainer;
        }
        #endregion

        #region 方法

        /// <summary>
        /// 设置用户信息
        /// </summary>
        /// <param name="userInfo"></param>
        public void SetUserInfo(DTO_LOGIN_USER_INFO userInfo = null)
        {
            // With no argument, the logged-in user from UserContext becomes the user for every row
            // built afterwards.
            if (userInfo == null)
            {
                user = UserContext.GetLoginUser();
                return;
            }
            user = userInfo;
        }
        #endregion

        #region 方法

        public void AddOperationInfoNew(IEnumerable<string> orderIds, string operationStatus, string operationName, string operationLog, string operationPar, string operationType = "SHIPPING_ORDER", string whGid = null)
        {
            // A null or empty collection adds nothing; null or empty ids inside it are skipped
            // without error.
            if (orderIds != null && orderIds.Count() > 0)
            {
                foreach (var item in orderIds)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        this.operationModelList.Add(BuildOperation(item, operationStatus, operationName, operationLog, operationPar, operationType, whGid));
                    }
                }
            }
        }
        /// <summary>
        /// 出库操作日志表实体集合
        /// </summary>
        public List<shipping_operation> OperationModelList { get { return operationModelList; } }

        /// <summary>
        /// 批量保存操作信息
        /// </summary>
        public void InsertOperation(Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap = null)
        {
            // The list is not emptied here, so a second call without Save or Clear inserts the
            // same rows again.
            if (operationModelList.Count > 0)
            {
                if (unitOfWorkWrap == null)
                {
                    _repo.BatchInsert(operationModelList.ToArray());
                }
                else
                {
                    unitOfWorkWrap.Insert(operationModelList);
                }
            }
        }
        /// <summary>
        /// 构造出库操作日志表实体
        /// </summary>
        /// <param name="orderId">出库单ID</param>
        /// <param name="operationStatus">操作状态</param>
        /// <param name="operationName">操作名称</param>
        /// <param name="operationLog">操作日志</param>
        /// <param name="operationPar"></param>
        /// <param name="operationType"></param>
        /// <param name="whGid"></param>
        /// <returns></returns>
        private shipping_operation BuildOperation(string orderId, string operationStatus, string operationName, string operationLog, string operationPar, string operationType, string whGid = null)
        {
            // A null or empty whGid falls back to the session warehouse's WH_GID, or to an empty
            // string when there is no session warehouse.
            if (string.IsNullOrEmpty(whGid))
            {
                CacheManager.GetCache();
                var currWarehouse = SCM.Contract.Common.CommonHelper.GetWarehouseFromSession();
                whGid = currWarehouse != null ? currWarehouse.WH_GID : string.Empty;
            }

            // The user is cached on the instance, so all later rows keep this user until
            // SetUserInfo is called again.
            if (user == null)
            {
                SetUserInfo();
            }
            if (string.IsNullOrEmpty(operationStatus))
            {
                operationStatus = "BaseInfoService_000302";
            }
            if (string.IsNullOrEmpty(operationLog))
            {
                // With no log text the stored log becomes "【{0}】{1}", since the line below
                // prefixes "【{0}】"; the placeholders stay unfilled here.
                operationLog = "{1}";
            }
            return new shipping_operation()
            {
                SHIPPING_ORDER_ID = orderId,
                OPERATION_ID = Guid.NewGuid().ToString("N"),
                OPERATION_USER = user.UserID,
                OPERATION_USER_NAME = user.UserName,
                OPERATION_DATE = DateTime.Now,
                OPERATION_STATUS = operationStatus,
                OPERATION_NAME = operationName,
                OPERATION_LOG = "【{0}】" + operationLog,
                OPERATION_PAR = operationPar,
                WH_ID = whGid,
                OPERATION_TYPE = operationType
            };
        }

        public List<shipping_operation> GetOperationList()
        {
            // Returns the live list, not a copy, so changes by the caller alter the rows still
            // waiting to be inserted.
            return operationModelList;
        }

        public void Clear()
        {
            // Empties the list in place, so a list obtained earlier from OperationModelList or
            // GetOperationList also becomes empty.
            operationModelList.Clear();
        }

        public void Save()
        {
            _unitofWork.Commit();
            // The list is cleared only after Commit succeeds; if Commit throws, the pending rows
            // stay in the list.
            operationModelList.Clear();
        }

        public void Reset()
        {
            // Replaces the list instead of clearing it, so references handed out earlier keep
            // their old rows.
            operationModelList = new List<shipping_operation>();
        }
        #endregion

        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        private List<shipping_operation> operationModelList = new List<shipping_operation>();
        private CrudRepositoryBase _repo;
        DTO_LOGIN_USER_INFO user;
        public IWmsWorkContext _unityContainer;
    }
}
