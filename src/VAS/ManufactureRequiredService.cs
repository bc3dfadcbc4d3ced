/*
 * Manages manufacture requirement orders through their life: create, edit, plan, cancel plan,
 * complete, close and delete. Apart from Create, each public operation first loads the order into
 * the shared _order field through Init, which also clears the cached plan quantity. It then runs
 * the checks it needs, changes the order and commits the unit of work. The planned quantity is the
 * sum of PLAN_DAY_QTY over the order's manufacture_plan rows. Status moves go through
 * UpdateStatus, which sets a new status only when the distinct statuses of those plans allow it.
 * Because _order and _planQty live on the instance, every check and property reads the order
 * loaded last.
 */
namespace SCM.WMS7.Service.VAS
{
    using MySqlConnector.Logging;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.WebUI;
    using Quantum.Framework;
    using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
    using SCM.Contract.ConvertValue.Configration;
    using SCM.RoleManage.DTO;
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.IService;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class ManufactureRequiredService : SCM.WMS7.Service.IService.IManufactureRequiredService
    {
        /// <summary>
        /// Work context that InitUnity resolves every other dependency from; it is also passed to
        /// CommonMethod.GetWh.
        /// </summary>
        private IWmsWorkContext _unity;

        private CrudRepositoryBase _repo;

        private UnitOfWork<scmwmsContext> _unitOfWork;

        /// <summary>
        /// The order currently being worked on, set by Init from the database or by Create after
        /// insert; a null value here is what CheckExist turns into an error.
        /// </summary>
        private manufacture_required _order;

        private Quantum.FrameWorkCore.BaseClass.Service.BaseService _baseService;

        private CacheOwnerInfo _ownerInfo;

        /// <summary>
        /// Cache for PlanQty: null means not yet summed for the current order, and Reset sets it
        /// back to null on every Init so a sum taken for one order is not reused for the next.
        /// </summary>
        private decimal? _planQty;

        /// <summary>
        /// Resolved on first use through TypeProcess, not in the constructor.
        /// </summary>
        private IConvertManufactureProcesses _typeProcess;

        public ManufactureRequiredService(IWmsWorkContext unity)
        {
            this._unity = unity;
            this.InitUnity();
        }

        public WHConfigQueryDTO Wh
        {
            get
            {
                // Looked up again on every access; SetDefaultFields uses its WH_GID as a new
                // order's warehouse.
                return CommonMethod.GetWh(_unity);
            }
        }

        public decimal PlanQty
        {
            get
            {
                if (!_planQty.HasValue)
                {
                    // Sums PLAN_DAY_QTY over all plans of the current order, giving 0 when there
                    // are none; for example, plans of 30 and 50 give 80. This needs _order to be
                    // set.
                    List<decimal> values = this._repo.GetQueryableByQuery<manufacture_plan>(n => n.MANUFACTURE_REQUIRED_ID == this._order.MANUFACTURE_REQUIRED_ID).
                        Select(n => n.PLAN_DAY_QTY).ToList();
                    _planQty = values.Sum();
                }

                return _planQty.Value;
            }
        }

        public IConvertManufactureProcesses TypeProcess
        {
            get
            {
                if (_typeProcess == null)
                {
                    _typeProcess = ConvertValueRegister.ResolveConvertValue<IConvertManufactureProcesses>();
                }

                return _typeProcess;
            }
        }

        public void Init(string manufactureRequiredId)
        {
            // Reset follows so PlanQty is summed again for this order.
            this._order = this.Get(manufactureRequiredId);

            this.Reset();
        }

        private void Reset()
        {
            this._planQty = null;
        }

        public manufacture_required Get(string manufactureRequiredId)
        {
            return this._repo.GetByID<manufacture_required>(manufactureRequiredId);
        }

        public string Create(ManufactureRequiredDTO model)
        {
            // CheckRequired must run first: it rejects a null REQUIREMENT_QTY, so the .Value on
            // the next line cannot fail.
            this.CheckRequired(model);

            this.CheckRequirementQty(model.REQUIREMENT_QTY.Value);

            this.CheckOwnerExist(model.OWNER_ID);

            // The SKU is checked under SKU_OWNER_ID, or under OWNER_ID when that is empty.
            this.CheckSkuExist(model);

            this.CheckFrom(model);

            this.CheckType(model);

            var order = WmsAutoMapper.Mapper.Map<ManufactureRequiredDTO, manufacture_required>(model);

            // The id comes from the number generator, so any id already in the model is
            // overwritten.
            order.MANUFACTURE_REQUIRED_ID = this.GenerateId();

            // SetDefaultFields sets PLANED_QTY to 0 before SetNullableDefaultFields computes
            // UNPLANED_QTY, so a new order with a requirement of 50 starts with 50 unplanned.
            this.SetDefaultFields(order);

            this.SetNullableDefaultFields(order);

            this._baseService.AutoFillModelData(order);

            this._repo.Insert(order);

            // Keeps the inserted entity as the current order.
            this._order = order;

            this._unitOfWork.Commit();

            return order.MANUFACTURE_REQUIRED_ID;
        }

        public void Edit(ManufactureRequiredDTO model)
        {
            // The stored order is loaded first so that CheckExist and CheckTypeNotChanged compare
            // against database values, not the DTO.
            this.Init(model.MANUFACTURE_REQUIRED_ID);

            this.CheckExist();

            this.CheckRequired(model);

            this.CheckRequirementQty(model.REQUIREMENT_QTY.Value);

            // The type may not change on edit, because MANUFACTURE_STANDARD_PROCESSES was derived
            // from it by SetDefaultFields at creation, and that method is not run here.
            this.CheckTypeNotChanged(model);

            this.CheckOwnerExist(model.OWNER_ID);

            this.CheckSkuExist(model);

            this.CheckFrom(model);

            this.CheckType(model);

            AutoMapper.Extend(this._order, model);

            // Runs after the model is applied so that emptied SKU owner, priority and SKU name get
            // their defaults again and UNPLANED_QTY is recomputed against the stored PLANED_QTY.
            this.SetNullableDefaultFields(this._order);

            this._baseService.AutoFillModelData(this._order);

            this._repo.Update(_order);

            this._unitOfWork.Commit();
        }

        public void Plan(string manufactureRequiredId)
        {
            this.Init(manufactureRequiredId);

            this.CheckExist();

            // Throws when the summed plan quantity exceeds REQUIREMENT_QTY; an equal sum is
            // allowed.
            this.CheckPlanQty();

            // Example: a requirement of 100 with plans of 30 and 50 gives PLANED_QTY 80 and
            // UNPLANED_QTY 20.
            this._order.PLANED_QTY = this.PlanQty;

            this._order.UNPLANED_QTY = this._order.REQUIREMENT_QTY - this._order.PLANED_QTY;

            // Status 20 is set only when no plan has status 30 or Closed; otherwise the quantities
            // are still saved and the old status is kept.
            this.UpdateStatus(20);

            this._baseService.AutoFillModelData(this._order);

            this._repo.Update<manufacture_required>(this._order);

            this._unitOfWork.Commit();
        }

        public void CancelPlan(string manufactureRequiredId)
        {
            this.Init(manufactureRequiredId);

            this.CheckExist();

            // Quantities are recomputed from the plans still on record, so cancelling after some
            // plans were removed lowers PLANED_QTY.
            this._order.PLANED_QTY = this.PlanQty;

            this._order.UNPLANED_QTY = this._order.REQUIREMENT_QTY - this._order.PLANED_QTY;

            // Status returns to 10 only when the order has no plans left; otherwise it is
            // unchanged.
            this.UpdateStatus(10);

            this._baseService.AutoFillModelData(this._order);

            this._repo.Update<manufacture_required>(this._order);

            this._unitOfWork.Commit();
        }

        public void Completed(string manufactureRequiredId)
        {
            this.Init(manufactureRequiredId);

            this.CheckExist();

            // Status 30 is set when every plan of the order has status 40, or when there are no
            // plans.
            this.UpdateStatus(30);

            this._baseService.AutoFillModelData(this._order);

            this._repo.Update<manufacture_required>(this._order);

            this._unitOfWork.Commit();
        }

        public void Close(string manufactureRequiredId, bool IsCheckStatus = false)
        {
            this.Init(manufactureRequiredId);

            this.CheckExist();

            // With IsCheckStatus, CheckStatus with no codes only rejects an order that is already
            // closed, and closing then goes ahead whatever the quantities are. Without
            // IsCheckStatus, the call does nothing unless the stored REQUIREMENT_QTY equals the
            // stored PLANED_QTY.
            if (IsCheckStatus)
            {
                CheckStatus();
            }
            else if (this._order.REQUIREMENT_QTY != this._order.PLANED_QTY)
            {
                return;
            }

            // Closed is set only when every plan is already Closed or there are no plans.
            this.UpdateStatus(CommonStatus.Closed, CommonStatus.Closed);

            this._baseService.AutoFillModelData(this._order);

            this._repo.Update<manufacture_required>(this._order);

            this._unitOfWork.Commit();
        }

        private void CheckExist()
        {
            // Null here means Init found no order with the given id.
            if (this._order == null)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }
        }

        private void CheckOwnerExist(string ownerId)
        {
            if (this._ownerInfo.GetOwner(ownerId, false) == null)
            {
                throw new BusinessException(string.Format(C.R("VAS_000191"), C.R("OWNER_ID"), ownerId));
            }
        }

        private void CheckSkuExist(ManufactureRequiredDTO model)
        {
            var ownerId = string.IsNullOrEmpty(model.SKU_OWNER_ID) ? model.OWNER_ID : model.SKU_OWNER_ID;

            if (this._ownerInfo.GetSku(ownerId, model.SKU_ID, false) == null)
            {
                throw new BusinessException(string.Format(C.R("VAS_000199"), C.R("SKU_ID"), ownerId, model.SKU_ID));
            }
        }

        /// <summary>
        /// Each missing field throws with that field's name; the checks run in this order, so only
        /// the first missing field is reported.
        /// </summary>
        private void CheckRequired(ManufactureRequiredDTO model)
        {
            if (string.IsNullOrEmpty(model.MANUFACTURE_REQUIRED_TYPE_SC))
            {
                throw new BusinessException(string.Format(C.R("VAS_000192"), C.R("MANUFACTURE_REQUIRED_TYPE_SC")));
            }

            if (string.IsNullOrEmpty(model.MANUFACTURE_REQUIRED_FROM_SC))
            {
                throw new BusinessException(string.Format(C.R("VAS_000192"), C.R("MANUFACTURE_REQUIRED_FROM_SC")));
            }

            if (string.IsNullOrEmpty(model.OWNER_ID))
            {
                throw new BusinessException(string.Format(C.R("VAS_000192"), C.R("OWNER_ID")));
            }

            if (string.IsNullOrEmpty(model.SKU_ID))
            {
                throw new BusinessException(string.Format(C.R("VAS_000192"), C.R("SKU_ID")));
            }

            if (!model.REQUIREMENT_QTY.HasValue)
            {
                throw new BusinessException(string.Format(C.R("VAS_000192"), C.R("REQUIREMENT_QTY")));
            }
        }

        private void CheckRequirementQty(decimal requirementQty)
        {
            if (requirementQty <= 0)
            {
                throw new BusinessException(string.Format(C.R("VAS_000193"), C.R("REQUIREMENT_QTY")));
            }
        }

        /// <summary>
        /// Used by Edit after Init; a null _order is left to CheckExist.
        /// </summary>
        private void CheckTypeNotChanged(ManufactureRequiredDTO model)
        {
            if (this._order != null && this._order.MANUFACTURE_REQUIRED_TYPE_SC != model.MANUFACTURE_REQUIRED_TYPE_SC)
            {
                throw new BusinessException(string.Format(C.R("VAS_000200"), C.R("MANUFACTURE_REQUIRED_TYPE_SC")));
            }
        }

        /// <summary>
        /// Only the OMS and shipping-order sources require their order id and line id; any other
        /// source value passes with no further check.
        /// </summary>
        private void CheckFrom(ManufactureRequiredDTO model)
        {
            if (model.MANUFACTURE_REQUIRED_FROM_SC == "FromOms")
            {
                if (string.IsNullOrEmpty(model.OMS_ORDER_ID))
                {
                    throw new BusinessException(string.Format(C.R("VAS_000192"), C.R("OMS_ORDER_ID")));
                }

                if (!model.OMS_LINE_ID.HasValue)
                {
                    throw new BusinessException(string.Format(C.R("VAS_000192"), C.R("OMS_LINE_ID")));
                }
            }
            else if (model.MANUFACTURE_REQUIRED_FROM_SC == "FromSo")
            {
                if (string.IsNullOrEmpty(model.SHIPPING_ORDER_ID))
                {
                    throw new BusinessException(string.Format(C.R("VAS_000192"), C.R("SHIPPING_ORDER_ID")));
                }

                if (!model.ORDER_LINE_ID.HasValue)
                {
                    throw new BusinessException(string.Format(C.R("VAS_000192"), C.R("ORDER_LINE_ID")));
                }
            }
        }

        private void CheckType(ManufactureRequiredDTO model)
        {
            // The type code must be one the resolved manufacture process converter reports as
            // known.
            var typeId = this.TypeProcess.HasType(model.MANUFACTURE_REQUIRED_TYPE_SC);

            if (!typeId)
            {
                throw new BusinessException(string.Format(C.R("VAS_000191"), C.R("MANUFACTURE_REQUIRED_TYPE_SC"), model.MANUFACTURE_REQUIRED_TYPE_SC));
            }
        }

        private void CheckPlanQty()
        {
            // Example: a requirement of 100 with plans summing to 120 throws, naming both
            // quantities.
            if (this.PlanQty > this._order.REQUIREMENT_QTY)
            {
                throw new BusinessException(string.Format(C.R("VAS_000201"), C.R("PLANED_QTY"), this.PlanQty, C.R("REQUIREMENT_QTY"), this._order.REQUIREMENT_QTY));
            }
        }

        private void SetDefaultFields(manufacture_required order)
        {
            order.WH_ID = this.Wh.WH_GID;

            // New orders start in status 10, the only status Delete accepts.
            order.MANUFACTURE_REQUIRED_STATUS_SC = 10;

            order.MANUFACTURE_ALLOCATED_QTY = 0;

            order.PLANED_QTY = 0;

            order.UNPLANED_QTY = 0;

            // A type with a Link is replaced by the type it links to, one level only.
            // MANUFACTURE_STANDARD_PROCESSES is then taken from that entry's Key, but only when
            // its Value is non-empty.
            var manufactureProcessesInfo = TypeProcess.GetType(order.MANUFACTURE_REQUIRED_TYPE_SC);

            if (!string.IsNullOrEmpty(manufactureProcessesInfo.Link))
            {
                manufactureProcessesInfo = TypeProcess.GetType(manufactureProcessesInfo.Link);
            }

            if (!string.IsNullOrEmpty(manufactureProcessesInfo.Value))
            {
                order.MANUFACTURE_STANDARD_PROCESSES = manufactureProcessesInfo.Key;
            }
        }

        private void SetNullableDefaultFields(manufacture_required order)
        {
            // The SKU owner defaults to the order owner, and this must happen before the SKU name
            // lookup below, which uses it.
            if (string.IsNullOrEmpty(order.SKU_OWNER_ID))
            {
                order.SKU_OWNER_ID = order.OWNER_ID;
            }

            if (string.IsNullOrEmpty(order.PRIORITY))
            {
                order.PRIORITY = "Middle";
            }

            if (string.IsNullOrEmpty(order.SKU_NAME))
            {
                // CheckSkuExist has already found this SKU under the same owner fallback.
                var sku =  this._ownerInfo.GetSku(order.SKU_OWNER_ID, order.SKU_ID, false);

                order.SKU_NAME = sku.SKU_NAME;
            }

            // Example: a requirement of 100 with 80 planned leaves 20 unplanned.
            order.UNPLANED_QTY = order.REQUIREMENT_QTY - order.PLANED_QTY;
        }

        /// <summary>
        /// 更新状态
        /// </summary>
        /// <param name="step">需要更新的状态</param>
        /// <param name="planStep">计划的各个阶段的状态</param>
        private void UpdateStatus(int step, int planStep = 40)
        {
            // Only the distinct plan status codes matter; each branch decides from them whether
            // the order may move to step.
            var planStatus = this._repo.GetQueryableByQuery<manufacture_plan>(n => n.MANUFACTURE_REQUIRED_ID == this._order.MANUFACTURE_REQUIRED_ID).
                Select(n => n.MANUFACTURE_PLAN_STATUS_SC).Distinct().ToList();

            if (step == 10)
            {
                if (planStatus.Count == 0)
                {
                    this._order.MANUFACTURE_REQUIRED_STATUS_SC = step;
                }
            }
            else if (step == 20)
            {
                // For step 20, the status is set unless some plan has reached 30 or Closed.
                if (!planStatus.Any(n => n == 30 || n == CommonStatus.Closed)
                    || !planStatus.Any(n => n == 30 || n == CommonStatus.Closed))
                {
                    this._order.MANUFACTURE_REQUIRED_STATUS_SC = step;
                }
            }
            else if (!planStatus.Any(n => n != planStep))
            {
                this._order.MANUFACTURE_REQUIRED_STATUS_SC = step;
            }
        }

        /// <summary>
        /// Only orders still in status 10 can be deleted.
        /// </summary>
        public void Delete(string manufactureRequiredId)
        {
            this.Init(manufactureRequiredId);

            this.CheckExist();

            // CheckStatus also rejects a closed order before it checks for status 10.
            this.CheckStatus(10);

            this._repo.Delete(this._order);

            this._unitOfWork.Commit();
        }

        /// <summary>
        /// 生成生产需求单号
        /// </summary>
        private string GenerateId()
        {
            // Takes the next number from the shared generator's manufacture requirement sequence.
            return NextNumGenService.GetInstance().GenNextNumStr(NextNumGenService.MANUFACTURE_REQUIRED);
        }

        /// <summary>
        /// 检查状态是否合符要求
        /// </summary>
        /// <param name="status">例如：10，20</param>
        private void CheckStatus(params int[] status)
        {
            // Closed orders are always rejected, even when no status codes are passed.
            if (this._order.MANUFACTURE_REQUIRED_STATUS_SC == CommonStatus.Closed)
            {
                throw new BusinessException(C.R("VAS_000202"));
            }

            // When codes are given, the message lists the display names of the allowed statuses,
            // read from the manufacture requirement status code settings and joined by commas.
            if (status.Length > 0 && !status.Contains(this._order.MANUFACTURE_REQUIRED_STATUS_SC))
            {
                var sysCodeService = new SysCodeSetting(SysCodeSetting.MANUFACTURE_REQUIRED_STATUS);

                throw new BusinessException(string.Format("{0}[{1}]", C.R("VAS_000203"), 
                    string.Join(",", status.Select(n => sysCodeService.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            // Runs from the constructor, so these fields are set before any public method uses
            // them.
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _baseService = _unity.Resolve<Quantum.FrameWorkCore.BaseClass.Service.BaseService>();
            _ownerInfo = _unity.Resolve<CacheOwnerInfo>();
        }
    }
}
