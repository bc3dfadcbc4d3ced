using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.ITallyWorkOrderService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.TallyWorkOrderService
{
    /// <summary>
    /// 集包计划: the cases (packing plans) of a tally work order, numbered per parent, case type, create mode
    /// and work order; their lines go through <see cref="ITallyWorkPackingPlanDetailService"/>.
    /// </summary>
    public class TallyWorkPackingPlanService : ITallyWorkPackingPlanService
    {
        IWmsWorkContext _unity;
        CrudRepositoryBase _crud;
        UnitOfWork<scmwmsContext> _unitofWork;
        tally_work_packing_plan _tallyWorkPackingPlan;
        DTO_LOGIN_USER_INFO _user;
        bool _isNoCheckType;
        bool _isNoGetModel;

        /// <summary>
        /// 初始化构造函数
        /// </summary>
        public TallyWorkPackingPlanService(IWmsWorkContext unity)
        {
            _unity = unity;
            _crud = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
        }

        /// <summary>
        /// 设置参数: skip the case type check (the caller checked it once) and the carton's sizes and weights.
        /// </summary>
        public void SetParam(bool isNoCheckType, bool isNoGetModel)
        {
            _isNoCheckType = isNoCheckType;
            _isNoGetModel = isNoGetModel;
        }

        /// <summary>
        /// 设置参数，调试用
        /// </summary>
        public void SetParam(tally_work_packing_plan model)
        {
            _tallyWorkPackingPlan = model;
        }

        /// <summary>
        /// 创建装箱计划: a new case of the work order, at status New, with its carton's sizes and weights.
        /// </summary>
        public string Create(TallyWorkPackingPlanEditDTO editDto)
        {
            if (!_isNoCheckType)
                CheckCaseType(editDto.PARENT_ID, editDto.CASE_TYPE, true);

            editDto.GUID = string.IsNullOrEmpty(editDto.GUID) ? Service.Common.CommonMethod.GenerateGUID() : editDto.GUID;
            _tallyWorkPackingPlan = new tally_work_packing_plan();
            AutoMapperTool.Map<TallyWorkPackingPlanEditDTO, tally_work_packing_plan>(editDto, _tallyWorkPackingPlan);
            _tallyWorkPackingPlan.WORK_STATUS = TallyWorkStatus.New;
            if (!_isNoGetModel)
                FullCartonInfo();
            FullCreateInfo();

            _crud.Insert(_tallyWorkPackingPlan);
            _unitofWork.DataContext.SaveChanges();
            return editDto.GUID;
        }

        /// <summary>
        /// 批量创建集包计划 with their lines: isAllMak puts every given line into each case, otherwise a line goes
        /// into the case its PACKING_PLAN_GUID names. The work order then takes its case count and packing status.
        /// </summary>
        public void BatchCreate(List<TallyWorkPackingPlanEditDTO> editDtos, List<TallyPackingPlanDetailEditDTO> datas, bool isAllMak = true)
        {
            var detailService = _unity.Resolve<ITallyWorkPackingPlanDetailService>();
            foreach (var editDto in editDtos)
            {
                var guid = Create(editDto);
                var lines = isAllMak ? datas : datas.Where(n => n.PACKING_PLAN_GUID == guid).ToList();
                foreach (var line in lines ?? new List<TallyPackingPlanDetailEditDTO>())
                {
                    var detail = AutoMapperTool.Map(line, new TallyPackingPlanDetailEditDTO());
                    detail.GUID = null;
                    detail.PACKING_PLAN_GUID = guid;
                    detail.WORK_ORDER_ID = detail.WORK_ORDER_ID ?? editDto.WORK_ORDER_ID;
                    detailService.Create(detail);
                }
            }
            foreach (var workOrderId in editDtos.Select(n => n.WORK_ORDER_ID).Distinct())
                UpdateWorkOrder(workOrderId);
            _unitofWork.DataContext.SaveChanges();
        }

        /// <summary>
        /// 保存: an existing case takes the given values, a new one is created.
        /// </summary>
        public string Save(TallyWorkPackingPlanEditDTO editDto)
        {
            _tallyWorkPackingPlan = string.IsNullOrEmpty(editDto.GUID) ? null : _crud.GetByID<tally_work_packing_plan>(editDto.GUID);
            if (_tallyWorkPackingPlan == null)
                return Create(editDto);

            AutoMapperTool.Map(editDto, _tallyWorkPackingPlan);
            _tallyWorkPackingPlan.UPDATED_BY = _user.UserID;
            _tallyWorkPackingPlan.UPDATED_DATE = System.DateTime.Now;
            _crud.Update(_tallyWorkPackingPlan);
            return editDto.GUID;
        }

        /// <summary>
        /// 查询
        /// </summary>
        public List<tally_work_packing_plan> Serach(SearchParameters seachParameters)
        {
            return _crud.GetByPage<tally_work_packing_plan>(seachParameters, "", false).ToList();
        }

        public List<SyncResult> Delete(List<string> guids)
        {
            var result = new List<SyncResult>();
            var multies = _crud.GetByIDs<tally_work_packing_plan>(n => n.GUID, guids);
            foreach (var guid in guids)
            {
                _tallyWorkPackingPlan = multies.FirstOrDefault(n => n.GUID == guid);
                try
                {
                    Delete(guid);
                }
                catch (System.Exception ex)
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message, DATA_ID = guid });
                }
            }
            return result;
        }

        /// <summary>
        /// 删除数据
        /// </summary>
        public void Delete(string guid)
        {
            if (_tallyWorkPackingPlan == null)
                _tallyWorkPackingPlan = _crud.GetByID<tally_work_packing_plan>(guid);
            if (_tallyWorkPackingPlan == null)
                throw new BusinessException("数据不存在或已删除");
            _crud.Delete(_tallyWorkPackingPlan);
            _unitofWork.Commit(true);
            _tallyWorkPackingPlan = null;
        }

        /// <summary>
        /// 校验箱型: the case type is an active carton; a parent case (a case of the order, by GUID) is a parent, not a child case.
        /// </summary>
        public void CheckCaseType(string parentId, string caseType, bool ischeckparentcase = true)
        {
            if (string.IsNullOrEmpty(caseType) || _crud.Get<carton>(q => q.CARTON_ID == caseType && q.IS_ACTIVE == "Y") == null)
                throw new BusinessException(C.R("Field_Message_NoDataWasFoundInTheCartonInformationTable"));
            if (!ischeckparentcase || string.IsNullOrEmpty(parentId))
                return;
            var parent = _crud.GetByID<tally_work_packing_plan>(parentId);
            if (parent != null && parent.IS_CHILD_CASE_ID == "Y")
                throw new BusinessException(CustomsDeclaration.Resources.TallyWorkErrorPlanNoSameBox);
        }

        /// <summary>
        /// 获取下一个序号: one past the highest SEQ_NO of the order's cases of this parent, case type and create mode (1 for the first).
        /// </summary>
        public int GetMaxSeq(string parentId, string caseType, string createModel, string workOrderId)
        {
            var seqs = _crud.GetQueryableByQuery<tally_work_packing_plan>(n => n.WORK_ORDER_ID == workOrderId && n.CASE_TYPE == caseType && n.CREATE_MODE == createModel, false)
                .Where(n => string.IsNullOrEmpty(parentId) ? string.IsNullOrEmpty(n.PARENT_ID) : n.PARENT_ID == parentId)
                .Select(n => n.SEQ_NO).ToList();
            return seqs.Any() ? seqs.Max() + 1 : 1;
        }

        /// <summary>
        /// 更新作业单: its case count and, until it is fully made, New / PartOrder / Order as its lines are packed.
        /// </summary>
        private void UpdateWorkOrder(string workOrderId)
        {
            var workOrder = _crud.GetByID<tally_work_order>(workOrderId);
            if (workOrder == null)
                return;
            _unitofWork.DataContext.SaveChanges();
            workOrder.TOTAL_CASE_QTY = _crud.GetQueryableByQuery<tally_work_packing_plan>(n => n.WORK_ORDER_ID == workOrderId, false).Count();
            if (workOrder.WORK_STATUS > TallyWorkStatus.Order)
                return;
            var lines = _crud.GetQueryableByQuery<tally_work_order_detail>(n => n.WORK_ORDER_ID == workOrderId, false).ToList();
            var packed = lines.Sum(n => n.COMPLETE_PACKING_QTY ?? 0);
            workOrder.WORK_STATUS = packed == 0 ? TallyWorkStatus.New : lines.Sum(n => n.CAN_PACKING_QTY ?? 0) == 0 ? TallyWorkStatus.Order : TallyWorkStatus.PartOrder;
            workOrder.UPDATED_BY = _user.UserID;
            workOrder.UPDATED_DATE = System.DateTime.Now;
        }

        private void FullCartonInfo()
        {
            var box = _crud.GetByID<carton>(_tallyWorkPackingPlan.CASE_TYPE);
            if (box == null)
                return;
            _tallyWorkPackingPlan.WIDTH = box.WIDTH;
            _tallyWorkPackingPlan.HEIGHT = box.HEIGHT;
            _tallyWorkPackingPlan.LENGTH = box.LENGTH;
            _tallyWorkPackingPlan.GROSS_WGT = box.GROSS_WGT;
            _tallyWorkPackingPlan.NET_WGT = box.NET_WGT;
            _tallyWorkPackingPlan.TARE_WGT = box.TARE_WGT;
            _tallyWorkPackingPlan.VOLUME = (box.VOLUME ?? 0) == 0 ? box.WIDTH * box.HEIGHT * box.LENGTH : box.VOLUME;
        }

        private void FullCreateInfo()
        {
            _tallyWorkPackingPlan.UPDATED_BY = _user.UserID;
            _tallyWorkPackingPlan.UPDATED_DATE = System.DateTime.Now;
        }
    }
}
