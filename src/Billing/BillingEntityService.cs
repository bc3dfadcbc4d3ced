/*
 * Manages billing entity records: it creates, edits, deletes and pages through them, using a
 * repository and unit of work resolved from the work context. Each write method first loads the
 * current record into the shared _order field. The checks CheckAleadyExist, CheckExist and
 * CheckIsOms read that field, so they only give correct answers after that load. Create and Edit
 * map the DTO onto the entity, fill further fields through CommonMethod.AutoFillModelData, and
 * commit. Delete refuses an entity that an entity-type contract charges against. The parameterless
 * constructor never calls InitUnity, so the repository stays null unless the work-context
 * constructor is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.WMS7.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Billing
{
    /// <summary>
    /// 计费实体管理
    /// </summary>
    public partial class BillingEntityService : IBillingEntityService
    {
        private IWmsWorkContext _unity;
        protected UnitOfWork<scmwmsContext> _unitofWork;
        private BaseService _baseService;
        protected CrudRepositoryBase _repo;
        /// <summary>
        /// Holds the record the current operation is working on; Create, Edit and Delete overwrite
        /// it before any check runs.
        /// </summary>
        private billing_entity _order;
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Stays null until SetContract runs; CheckAleadyUsed reads it through Contracts.
        /// </summary>
        private List<billing_contract> contracts;

        public DTO_LOGIN_USER_INFO User
        {
            get
            {
                // Loaded on first access and cached for the life of this instance.
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        public List<billing_contract> Contracts => contracts;

        public BillingEntityService() { }

        public BillingEntityService(IWmsWorkContext unity)
        {
            _unity = unity;
            // Must run before any repository call, because _repo and _unitofWork are only assigned
            // here.
            InitUnity();
        }

        public void SetContract(List<string> ids)
        {
            // Replaces any earlier list with the entity-type contracts whose CHARGE_OBJECT_ID is
            // one of ids.
            contracts = _repo.GetByQuery<billing_contract>(n => n.CONTRACT_TYPE_SC == SCM.WMS7.DTO.Enum.BillObjectType.Entity && ids.Contains(n.CHARGE_OBJECT_ID), true);
        }

        public billing_entity Get(string id)
        {
            return _repo.Get<billing_entity>(n => n.BILLING_ENTITY_ID == id);
        }

        public string Create(BillingEntityEditDTO dto)
        {
            //参数验证
            CheckRequired(dto);
            //业务检查
            _order = Get(dto.BILLING_ENTITY_ID);
            // Get returned a record for this id, so Create stops here and does not insert a
            // duplicate.
            CheckAleadyExist();

            var order = WmsAutoMapper.Mapper.Map<BillingEntityEditDTO, billing_entity>(dto);

            // _order now points at the new, unsaved entity, so the fill step below works on what
            // will be inserted.
            _order = order;
            AutoFillModelData(_order);

            //订单入库
            _repo.Insert(order);
            // Nothing reaches the database until this commit; an exception before it leaves the
            // insert unsaved.
            _unitofWork.Commit();
            return order.BILLING_ENTITY_ID;
        }


        public virtual void AutoFillModelData(billing_entity order)
        {
            CommonMethod.AutoFillModelData(order, _unity, true, true);
        }

        public void Edit(BillingEntityEditDTO dto, bool isCheckDataSource = true)
        {
            _order = Get(dto.BILLING_ENTITY_ID);
            CheckExist();
            // Passing false lets a caller edit records whose data source is OMS.
            if (isCheckDataSource)
                CheckIsOms();
            //替换不为 null 的属性
            WmsAutoMapper.Mapper.Map<BillingEntityEditDTO, billing_entity>(dto, _order);

            CommonMethod.AutoFillModelData(_order, _unity, true, true);

            _repo.Update(_order);
            _unitofWork.Commit();

        }

        public void CheckIsOms()
        {
            // The comparison ignores case, so "oms" is rejected too; a null or empty source
            // passes.
            if (!string.IsNullOrEmpty(_order.DATA_SOURCE_SC) && _order.DATA_SOURCE_SC.ToUpper() == "OMS")
            {
                throw new BusinessException(C.R("数据来源为OMS,不允许编辑删除!"));
            }
        }



        public void Delete(string id, bool isCheckDataSource = true)
        {
            _order = Get(id);
            CheckExist();
            if (isCheckDataSource)
                CheckIsOms();
            // The order of checks is existence, then data source, then contract use, so a missing
            // id fails before any contract lookup.
            CheckAleadyUsed(id);

            CommonMethod.Delete(this._unity, new Dictionary<Type, string>()
            {
                { typeof(billing_entity),"BILLING_ENTITY_ID" }
            }, id);
        }

        /// <summary>
        /// Create calls this before any lookup, so an empty id or name fails without touching the
        /// repository.
        /// </summary>
        private void CheckRequired(BillingEntityEditDTO dto)
        {
            if (string.IsNullOrEmpty(dto.BILLING_ENTITY_ID))
            {
                throw new BusinessException(C.R(dto.BILLING_ENTITY_ID) + C.R("Billing_000001"));
            }
            if (string.IsNullOrEmpty(dto.BILLING_ENTITY_NAME))
            {
                throw new BusinessException(C.R(dto.BILLING_ENTITY_NAME) + C.R("Billing_000001"));
            }
        }

        private void CheckAleadyExist()
        {
            if (_order != null)
            {
                throw new BusinessException(C.R("Billing_000002"));
            }
        }

        private void CheckExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        private void CheckAleadyUsed(string id)
        {
            // Contracts are loaded for this id only when nothing was preloaded. A list preloaded
            // by SetContract for other ids is used as it is, and this id then passes the check.
            if (Contracts == null)
                SetContract(new List<string>() { id });

            if (Contracts.Any(n => n.CHARGE_OBJECT_ID == id))
            {
                throw new BusinessException(C.R("Billing_000003"));
            }
        }

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _baseService = _unity.Resolve<BaseService>();
            _repo = _unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 查询结算主体
        /// </summary>
        public List<billing_entity> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            // The page query is turned into a list here, so the result is fully loaded before it
            // is returned.
            return _repo.GetByPage<billing_entity>(search, "", true).ToList();
        }
    }
}
