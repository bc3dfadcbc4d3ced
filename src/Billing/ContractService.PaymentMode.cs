/*
 * Maintains the payment modes attached to a billing contract. Init loads the contract, and the
 * public add and delete methods check its status and clause, validate the requested modes, then
 * insert or remove billing_contract_payment_mode rows through the unit of work. When the call is
 * flagged global, or BillingService reports that syncing is on, one ScopedTask per warehouse from
 * GetWhList repeats the same insert or delete in a child container for that warehouse. That task
 * runs as the caller's login user. Init must run before the add, delete and check methods, since
 * they read the loaded contract.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Billing
{
    /// <summary>
    /// 合同信息维护服务
    /// </summary>
    public class ContractService
    {
        /// <summary>
        /// Work context for this service, used to resolve BillingService and to read system
        /// settings and code names.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Unit of work whose DataContext receives added and removed rows; Start, Commit and the
        /// add and delete methods all act on it.
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitOfWork;
        /// <summary>
        /// Repository used for reads and lookups by ID.
        /// </summary>
        private CrudRepositoryBase _repo;

        public ContractService(IWmsWorkContext unity)
        {
            this._unity = unity;
            this._unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            this._repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 合同付款方式表
        /// </summary>
        private List<billing_contract_payment_mode> _contractPaymentModes;

        /// <summary>
        /// Loaded lazily on first read and cached for later reads; the query uses the contract
        /// loaded by Init, and Init clears the cache so the next read reloads for the new contract.
        /// </summary>
        public List<billing_contract_payment_mode> ContractPaymentModes
        {
            get
            {
                if (_contractPaymentModes == null)
                {
                    _contractPaymentModes = _repo.GetByQuery<billing_contract_payment_mode>(n => n.CONTRACT_ID == this._contract.CONTRACT_ID);
                }
                return _contractPaymentModes;
            }
        }

        /// <summary>
        /// 合同
        /// </summary>
        private billing_contract _contract;

        /// <summary>
        /// The setter is private and unused here; Init writes the backing field directly.
        /// </summary>
        public billing_contract Contract
        {
            get
            {
                return _contract;
            }
            private set
            {
                _contract = value;
            }
        }

        /// <summary>
        /// 根据合同ID查询合同付款存储费用模式
        /// </summary>
        /// <param name="contractId"></param>
        /// <returns></returns>
        public List<BillingContractPaymentModeQueryDTO> GetPaymentModes(string contractId)
        {
            // Reads straight from the repository for the given ID, so it neither needs Init nor
            // touches the cached ContractPaymentModes.
            var query = _repo.GetByQuery<billing_contract_payment_mode>(n => n.CONTRACT_ID == contractId);
            return WmsAutoMapper.Mapper.Map<List<billing_contract_payment_mode>, List<BillingContractPaymentModeQueryDTO>>(query);
        }

        /// <summary>
        /// 获取合同付款方式及明细信息
        /// </summary>
        /// <param name="contractId"></param>
        /// <returns></returns>
        public List<BillingContractPaymentModeWithPaymentQueryDTO> GetPaymentModeWithPayments(string contractId)
        {
            // Never returns null: an empty list comes back when the contract has no payment mode
            // rows.
            List<BillingContractPaymentModeWithPaymentQueryDTO> rtnList = null;
            var query = _repo.GetByQuery<billing_contract_payment_mode>(n => n.CONTRACT_ID == contractId);
            if (query.Count > 0)
            {
                var paymentModeIds = query.Select(n => n.PAYMENT_MODE_ID).ToList();
                // One query fetches the master records for every mode on the contract, not one
                // query per row.
                var paymentModes = _repo.GetByQuery<payment_mode>(n => paymentModeIds.Contains(n.PAYMENT_MODE_ID));
                rtnList = WmsAutoMapper.Mapper.Map<List<billing_contract_payment_mode>, List<BillingContractPaymentModeWithPaymentQueryDTO>>(query);

                #region 合并扩展类数据
                foreach (var item in rtnList)
                {
                    // Each mapped row is matched to its master by PAYMENT_MODE_ID; for example, if
                    // rows exist for modes A and B but only A's master is found, B's DTO keeps
                    // just the fields mapped from the contract row.
                    var data = paymentModes.FirstOrDefault(n => n.PAYMENT_MODE_ID == item.PAYMENT_MODE_ID);
                    if (data != null)
                    {
                        SCM.WMS7.DTO.AutoMapper.Extend(item, data);
                    }
                }
                #endregion
            }
            else
            {
                rtnList = new List<BillingContractPaymentModeWithPaymentQueryDTO>();
            }

            return rtnList;
        }

        /// <summary>
        /// 初始化服务
        /// </summary>
        /// <param name="contractId">合同编号</param>
        public void Init(string contractId)
        {
            // GetByID may find nothing for an unknown ID, leaving the contract null; CheckExist
            // then raises the business error on the next add, delete or check.
            this._contract = this._repo.GetByID<billing_contract>(contractId);
            // Drops the cached mode list so ContractPaymentModes reloads for the contract just
            // loaded.
            _contractPaymentModes = null;
        }
        /// <summary>
        /// 在操作前进行开启，可防止重新设置对象状态
        /// </summary>
        public void Start()
        {
            // Turns off automatic change detection on the change tracker; Commit turns it back on
            // after saving.
            this._unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
        }
        /// <summary>
        /// 计费数据变更需要提交保存到数据库
        /// </summary>
        public void Commit()
        {
            // Saves before detection is re-enabled, so the save happens while detection is still
            // off.
            this._unitOfWork.Commit();
            this._unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
        }

        /// <summary>
        /// 新增付款方式，可以新增剩余的付款方式
        /// </summary>
        /// <param name="paymentModeIds"></param>
        /// <param name="isGlobalWh">是否全局</param>
        public void AddPaymentMode(List<string> paymentModeIds, bool isGlobalWh = false)
        {
            // Null or empty input returns at once, before any check, insert or warehouse sync.
            if (paymentModeIds == null || paymentModeIds.Count == 0)
            {
                return;
            }

            //系统参数==》1，判断是否允许从全局库创建
            bool allowCreate = true;
            // SYS-10083 is consulted only for global calls; a trimmed value of "N" blocks the
            // local insert, while a missing setting or any other value allows it. The warehouse
            // sync below runs whether or not the insert was allowed.
            if (isGlobalWh)
            {
                var setting = SCM.WMS7.Service.Common.CacheMethod.GetSetting("SYS-10083", null, _unity);
                if (setting != null)
                {
                    if (!string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                    {
                        allowCreate = false;
                    }
                }
            }

            if (allowCreate)
            {
                // Order matters: change detection is switched off, then the contract must exist,
                // be Open and not carry clause "10"; each check throws a BusinessException.
                Start();
                CheckExist();

                CheckStatus(ContractStatus.Open);
                //检验支付方式是否允许修改
                CheckClausse("10");

                // A single query loads the requested masters; CheckPaymentMode compares its count
                // with the requested IDs to find unknown ones.
                var paymentModes = _repo.GetByQuery<payment_mode>(n => paymentModeIds.Contains(n.PAYMENT_MODE_ID));
                //检查付款方式
                CheckPaymentMode(_unity, paymentModeIds, paymentModes);

                // One new row per validated master, each with a fresh GUID and the loaded
                // contract's ID.
                var addList = paymentModes.Select(n => new billing_contract_payment_mode
                {
                    GUID = SCM.WMS7.Service.Common.CommonMethod.GenerateGUID(),
                    CONTRACT_ID = this._contract.CONTRACT_ID,
                    PAYMENT_MODE_ID = n.PAYMENT_MODE_ID
                }).ToList();

                foreach (var item in addList)
                {
                    CommonMethod.AutoFillModelData(item, this._unity, true);
                }

                this._unitOfWork.DataContext.billing_contract_payment_mode.AddRange(addList);

                Commit();
            }

            //系统参数==》1.1,判断是否需要该从全局库维护
            if (isGlobalWh || (_unity.Resolve <BillingService>().GetSyncSysSet()))
            {
                // User and session are read here on the calling thread and passed to each task,
                // which sets them on its own thread.
                var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();

                foreach (var item in _unity.Resolve<BillingService>().GetWhList(isGlobalWh))
                {
                    // Each warehouse gets its own ScopedTask, started here, which runs the private
                    // overload for that warehouse.
                    new ScopedTask(() =>
                    {
                        AddPaymentMode(this._contract.CONTRACT_ID, paymentModeIds, item, user, userssid, isGlobalWh);
                    }).Start();
                }
            }
        }

        /// <summary>
        /// 新增付款方式，可以新增剩余的付款方式(item)
        /// </summary>
        ///<param name="contractid"></param>
        ///<param name="paymentModeIds"></param>
        ///<param name="whModel"></param>
        ///<param name="loginUser"></param>
        ///<param name="userssid"></param>
        ///<param name="isGlobalWh">是否全局</param>
        private void AddPaymentMode(string contractid, List<string> paymentModeIds, SCM.RoleManage.DTO.WHConfigQueryDTO whModel, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh)
        {
            // Makes the caller's login user the logical user of this worker thread before any work
            // in the warehouse scope.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);//使用辅助线程设置线程登录用户

            // The child container is built for whModel, so the unit of work, repository and
            // settings resolved below belong to that warehouse; the using block disposes the scope
            // when done.
            using (Quantum.Framework.IWorkContextScope scope = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var unity = scope.WorkContext as IWmsWorkContext;
                //系统参数==》在仓库2进行检查
                if (isGlobalWh)
                {
                    // SYS-10083 is checked again in this warehouse's own settings; "N" returns
                    // before any read or write there.
                    var setting = SCM.WMS7.Service.Common.CacheMethod.GetSetting("SYS-10083", null, unity);
                    if (setting != null)
                    {
                        if (!string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                        {
                            return;
                        }
                    }
                }

                var _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var _repo = unity.Resolve<CrudRepositoryBase>();

                var tempcontract = _repo.GetByID<billing_contract>(contractid);

                var paymentModes = _repo.GetByQuery<payment_mode>(n => paymentModeIds.Contains(n.PAYMENT_MODE_ID));
                // This warehouse's existing rows for the contract are passed on, so the duplicate
                // and business-type checks use them instead of the service's cached list.
                var contractpaymentModeList = _repo.GetByQuery<billing_contract_payment_mode>(n => n.CONTRACT_ID == contractid);

                //检查付款方式
                CheckPaymentMode(unity, paymentModeIds, paymentModes, contractpaymentModeList);

                var addList = paymentModes.Select(n => new billing_contract_payment_mode
                {
                    GUID = SCM.WMS7.Service.Common.CommonMethod.GenerateGUID(),
                    CONTRACT_ID = tempcontract.CONTRACT_ID,
                    PAYMENT_MODE_ID = n.PAYMENT_MODE_ID
                }).ToList();

                foreach (var item in addList)
                {
                    // WH_ID is set before AutoFillModelData so the row is stored under this
                    // warehouse.
                    item.WH_ID = whModel.WH_ID;//需设置为实际仓库
                    CommonMethod.AutoFillModelData(item, unity, true);
                }

                // AddRange only runs when there is something to add; Commit is called either way.
                if (addList.Any())
                {
                    _unitOfWork.DataContext.billing_contract_payment_mode.AddRange(addList);
                }

                _unitOfWork.Commit();
            }
        }

        /// <summary>
        /// 移除付款方式行
        /// </summary>
        /// <param name="guids"></param>
        /// <param name="isGlobalWh">是否全局</param>
        public void DeletePaymentMode(List<string> guids, bool isGlobalWh = false)
        {
            // Null or empty input returns before any check or warehouse sync.
            if (guids == null || guids.Count == 0)
            {
                return;
            }

            Start();
            CheckExist();

            CheckStatus(ContractStatus.Open);

            // Deferred filter over the cached list; GUIDs not on this contract are ignored, and it
            // is enumerated again by each of the next three uses.
            var deleteList = ContractPaymentModes.Where(n => guids.Contains(n.GUID));

            // Contract and mode IDs, not GUIDs, are captured for the warehouse deletes, since each
            // warehouse's rows carry their own GUIDs.
            var contractids = deleteList.Select(s => s.CONTRACT_ID).ToList();
            var modeids = deleteList.Select(s => s.PAYMENT_MODE_ID).ToList();

            //系统参数==》1.1，全局库：控制是否允许修改
            bool allowModify = true;
            // Same SYS-10083 rule as for adding: for global calls, "N" skips the local removal but
            // not the warehouse sync below.
            if (isGlobalWh)
            {
                var setting = SCM.WMS7.Service.Common.CacheMethod.GetSetting("SYS-10083", null, _unity);
                if (setting != null)
                {
                    if (!string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                    {
                        allowModify = false;
                    }
                }
            }
            if (allowModify)
            {
                // The rows come from the cached list, so they are the entities the repository
                // loaded for this contract.
                _unitOfWork.DataContext.billing_contract_payment_mode.RemoveRange(deleteList);
                Commit();
            }

            //系统参数==》1.1,判断是否需要该从全局库维护
            if (isGlobalWh || (_unity.Resolve<BillingService>().GetSyncSysSet()))
            {
                var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();

                foreach (var item in _unity.Resolve<BillingService>().GetWhList(isGlobalWh))
                {
                    // One ScopedTask per warehouse deletes the matching rows there.
                    new ScopedTask(() =>
                    {
                        DeletePaymentMode(contractids, modeids, item, user, userssid, isGlobalWh);
                    }).Start();
                }
            }

        }

        /// <summary>
        /// 移除付款方式行(item)
        /// </summary>
        ///<param name="contractids"></param>
        ///<param name="modeids"></param>
        ///<param name="whModel"></param>
        ///<param name="loginUser"></param>
        ///<param name="userssid"></param>
        ///<param name="isGlobalWh">是否全局</param>
        private void DeletePaymentMode(List<string> contractids, List<string> modeids, SCM.RoleManage.DTO.WHConfigQueryDTO whModel, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh)
        {
            // Worker thread takes the caller's login user before touching the warehouse scope.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);//使用辅助线程设置线程登录用户

            using (Quantum.Framework.IWorkContextScope scope = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var unity = scope.WorkContext as IWmsWorkContext;
                //系统参数==》在仓库2进行检查
                if (isGlobalWh)
                {
                    // The warehouse's own SYS-10083 value "N" skips the delete there.
                    var setting = SCM.WMS7.Service.Common.CacheMethod.GetSetting("SYS-10083", null, unity);
                    if (setting != null)
                    {
                        if (!string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                        {
                            return;
                        }
                    }
                }

                var _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var _repo = unity.Resolve<CrudRepositoryBase>();

                // Removes every row whose contract ID is in contractids and whose mode ID is in
                // modeids; with one contract in the list this amounts to deleting the listed modes
                // of that contract.
                _repo.Delete<billing_contract_payment_mode>(ms => contractids.Contains(ms.CONTRACT_ID) && modeids.Contains(ms.PAYMENT_MODE_ID));
                _unitOfWork.Commit();
            }

        }

        /// <summary>
        /// 检查付款方式
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="paymentModeIds"></param>
        /// <param name="paymentModes"></param>
        /// <param name="contractpaymentModeList">如果不为null，则以contractpaymentModeList判断付款方式是否已存在，否则以当前合同判断</param>
        private void CheckPaymentMode(Quantum.Framework.IWmsWorkContext unity, List<string> paymentModeIds, List<payment_mode> paymentModes, List<billing_contract_payment_mode> contractpaymentModeList = null)
        {
            // Checks in order: no repeated IDs in the request; every ID has a master; every master
            // is standard; none is already on the contract; no two share a business type; and none
            // shares a business type with a mode already on the contract. The first failure throws
            // a BusinessException.
            if (paymentModeIds.Distinct().ToList().Count != paymentModeIds.Count)
            {
                throw new BusinessException(C.R("Billing_000006"));
            }

            // Repeats were rejected above, so a count mismatch means some IDs have no master; for
            // example, a request [A,B,C] with masters A and C reports B.
            if (paymentModeIds.Count != paymentModes.Count)
            {
                var expcpmids = paymentModeIds.Except(paymentModes.Select(n => n.PAYMENT_MODE_ID));
                throw new BusinessException(string.Format(C.R("Billing_000007"), string.Join(",", expcpmids)));
            }

            // Only masters whose STANDARD_PAYMENT is exactly "Y" pass; the first one that is not
            // is named in the error.
            var payment = paymentModes.FirstOrDefault(n => n.STANDARD_PAYMENT != "Y");
            if (payment != null)
            {
                throw new BusinessException(string.Format(C.R("Billing_000008"), payment.PAYMENT_MODE_ID));
            }

            // With no list passed in, duplicates are judged against the service's cached list for
            // the loaded contract; the per-warehouse path passes that warehouse's rows instead.
            if (contractpaymentModeList == null)
            {
                if (this.ContractPaymentModes.Any(n => paymentModeIds.Contains(n.PAYMENT_MODE_ID)))
                {
                    var dpaymode = paymentModeIds.Intersect(this.ContractPaymentModes.Select(n => n.PAYMENT_MODE_ID));
                    throw new BusinessException(string.Format(C.R("Billing_000009"), string.Join(",", dpaymode)));
                }
            }
            else if (contractpaymentModeList.Any(n => paymentModeIds.Contains(n.PAYMENT_MODE_ID)))
            {
                var dpaymode = paymentModeIds.Intersect(contractpaymentModeList.Select(n => n.PAYMENT_MODE_ID));
                throw new BusinessException(string.Format(C.R("Billing_000009"), string.Join(",", dpaymode)));
            }

            // Groups requested masters by business type; each group must hold one mode, and the
            // dictionary keys are reused below to compare with existing modes.
            var paymentModeBusinessGroup = paymentModes.GroupBy(n => n.BILLING_BUSINESS_TYPE_SC).ToDictionary(n => n.Key, n => n);
            var sysCodeSetting = new SysCodeSetting(SysCodeSetting.BILLING_BUSINESS_TYPE, unity);
            foreach (var item in paymentModeBusinessGroup)
            {
                if (item.Value.Count() > 1)
                {
                    throw new BusinessException(string.Format(C.R("Billing_000010"), string.Join(",", item.Value.Select(n => n.PAYMENT_MODE_ID)), sysCodeSetting.GetDetailName(item.Key)));
                }
            }


            // The modes already on the contract come from the passed list when given, otherwise
            // from the cached list.
            List<string> currentPaymentModeIds = new List<string>();
            if (contractpaymentModeList != null)
            {
                //根据传入的合同付款方式列表取付款方式
                currentPaymentModeIds = contractpaymentModeList.Select(n => n.PAYMENT_MODE_ID).ToList();
            }
            else
            {
                //根据合同取付款方式
                currentPaymentModeIds = this.ContractPaymentModes.Select(n => n.PAYMENT_MODE_ID).ToList();
            }

            // Uses the repository from the given work context, so the per-warehouse path reads
            // that warehouse's masters.
            var exprechecks = unity.Resolve<CrudRepositoryBase>().GetByQuery<payment_mode>(n => currentPaymentModeIds.Contains(n.PAYMENT_MODE_ID));
            foreach (var item in exprechecks)
            {
                // For example, if the contract already has mode X of business type T and the
                // request adds Y of type T, this throws naming X and T's display name.
                if (paymentModeBusinessGroup.ContainsKey(item.BILLING_BUSINESS_TYPE_SC))
                {
                    throw new BusinessException(string.Format(C.R("Billing_000011"), item.PAYMENT_MODE_ID, sysCodeSetting.GetDetailName(item.BILLING_BUSINESS_TYPE_SC)));
                }
            }
        }

        /// <summary>
        /// 新增合同付款方式权限检查
        /// </summary>
        public void CheckPaymentModeClausse()
        {
            CheckExist();
            CheckStatus(ContractStatus.Open);
            //检验支付方式是否允许修改
            CheckClausse("10");
        }

        /// <summary>
        /// 检查条款是否允许修改
        /// </summary>
        /// <param name="clausse"></param>
        private void CheckClausse(string clausse)
        {
            // Throws when the contract's clause code equals the given one; the error shows the
            // clause's display name from the contract clause code setting.
            if (_contract.CONTRACT_CLAUSSE_SC == clausse)
            {
                var cContractClauseSetting = new SCM.WMS7.Service.Common.SysCodeSetting(SCM.WMS7.Service.Common.SysCodeSetting.CONTRACT_CLAUSE, _unity);
                throw new BusinessException(string.Format(C.R("Billing_000012"), cContractClauseSetting.GetDetailName(clausse)));
            }
        }

        /// <summary>
        /// 检查合同状态
        /// </summary>
        /// <param name="status"></param>
        private void CheckStatus(int status)
        {
            // The int status is converted to decimal to compare with the contract's STATUS; any
            // other value throws with the expected status's display name.
            if (this._contract.STATUS != Convert.ToDecimal(status))
            {
                var cContractStatusSetting = new SCM.WMS7.Service.Common.SysCodeSetting(SCM.WMS7.Service.Common.SysCodeSetting.CONTRACT_STATUS, _unity);
                throw new BusinessException(string.Format(C.R("Billing_000013"), cContractStatusSetting.GetDetailName( status.ToString())));
            }
        }


        protected void CheckExist()
        {
            // The contract is null before Init, or when Init was given an ID that GetByID did not
            // find.
            if (_contract == null)
            {
               throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }
    }
}
