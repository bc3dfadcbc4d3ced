using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonBuss.Common;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.IBaseClass.Service;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ServiceClient;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 出境保税装箱
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService
    {
#if CANNOT_COMPILE // never called; ActualWeight (how a weighing is spread over the case's actual lines) is written nowhere in the tree
        public string UpdatePackingPlanWeight(string workOrderId, string guid, decimal weight, decimal width, decimal height, decimal length, bool isModifySize)
        {
            int f= (100 * 10);
            using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                string caseId = string.Empty;
                try
                {
                    Init(workOrderId);
                    this.CheckShippingDiseaseType(this.TallyWorkOrder.SHIPPING_ORDER_ID);
                    //体积
                    decimal volume = length * width * height;
                    List<tally_work_packing_plan> tallyWorkPackingPlans = _repo.GetByQuery<tally_work_packing_plan>(c => c.PARENT_ID == guid || c.GUID == guid, true, false);
                    if (tallyWorkPackingPlans.Count == 0)
                        throw new BusinessException(C.R("Field_Message_NoDataWasFoundInTheCartonInformationTable"));
                    tally_work_packing_plan tallyWorkPackingPlan = tallyWorkPackingPlans.FirstOrDefault(c => c.GUID == guid);
                    if (tallyWorkPackingPlan == null || tallyWorkPackingPlan.WORK_STATUS != (int)TallyWorkStatus.Review)
                        throw new BusinessException(string.Format(C.R("Field_Message_TheCarton{0}status has changed, please refresh the page!"), tallyWorkPackingPlan?.CASE_ID));

                    caseId = tallyWorkPackingPlan.CASE_ID;
                    //不允許修正尺寸時 非子集 且 長寬高 任一為0  則為不需稱重裝箱單 
                    if (!isModifySize)
                    {
                        bool isNeedNotWeigh = tallyWorkPackingPlans.Any(c => c.IS_CHILD_CASE_ID != "Y" && (c.LENGTH == 0 || c.WIDTH == 0 || c.HEIGHT == 0));
                        if (isNeedNotWeigh)
                            throw new BusinessException(C.R("Field_Message_PackingOrdersDoNotNeedToBeWeighedForWeighingOthers"));
                    }
                    string cartonGroupId = tallyWorkPackingPlan.CASE_TYPE;
                    //根据外箱组查询重量、体积限制
                    carton carton = _repo.Get<carton>(q => q.CARTON_ID == cartonGroupId && q.IS_ACTIVE == "Y");
                    if (carton != null)
                    {
                        //重量限制
                        if (carton.WEIGHT_LIMIT > 0)
                        {
                            if (weight > carton.WEIGHT_LIMIT)
                            {
                                throw new BusinessException(C.R("Field_Message_TheCartonExceedsTheWeight_weight_limitR_RS"));
                            }
                        }

                        //体积限制
                        if (carton.VOLUME_LIMIT > 0)
                        {
                            if (volume > ((((carton.VOLUME_LIMIT * f) * f) * f)))
                            {
                                throw new BusinessException(C.R("Field_PackingPlan_Message_ThecartonexceedsthevolumeofR_RS"));
                            }
                        }
                    }

                    //将装箱明细的件号转为Guid
                    List<string> guidList = tallyWorkPackingPlans.Select(s => s.GUID).ToList();
                    //除去现老净重的剩余重量（原方法已CASE_ID找的，现需按Guid，保底数据还是已case_id找的明细为准）
                    decimal remainingWeight = CheckPlanWeight(weight, guidList, out decimal lossWeight);
                    WeighingVolumeDTO weighingVolumeDTO = new WeighingVolumeDTO { LENGTH = 0, WIDTH = 0, HEIGHT = 0 };
                    foreach (tally_work_packing_plan plan in tallyWorkPackingPlans)
                    {
                        plan.WORK_STATUS = (int)TallyWorkStatus.Weigh;
                        if (plan.IS_CHILD_CASE_ID == "Y")
                        {
                            plan.Extend(weighingVolumeDTO);
                            plan.GROSS_WGT = 0;
                        }
                        else
                        {
                            plan.GROSS_WGT = weight;
                            if (isModifySize)
                            {
                                plan.LENGTH = length;
                                plan.HEIGHT = height;
                                plan.WIDTH = width;
                                plan.VOLUME = volume;
                            }
                            if (weight >= remainingWeight)
                            {
                                plan.NET_WGT = remainingWeight;
                                plan.TWPP_UDF1 = lossWeight.ToString("F6");
                            }
                        }
                        plan.WEIGH_DATE = DateTime.Now;
                        plan.WEIGH_BY = _user.UserID;
                        AutoFillModelData(plan);
                        _repo.Update(plan);
                        _unitofWork.Commit();
                    }

                    // 根据相同puid 确定实物明细重量
                    ActualWeight(weight, remainingWeight, lossWeight, guidList);

                    //更新订单行状态：部分完成
                    UpdateOrderDetailStatus(workOrderId, (int)TallyWorkStatus.Weigh, false);


                    UpdateOrderStatus(this.TallyWorkOrder, (int)TallyWorkStatus.Weigh);

                    //修改箱体重量
                    shipping_container container = _repo.GetByID<shipping_container>(tallyWorkPackingPlan.CASE_ID);


                    if (container != null)
                    {
                        container.TOTAL_GROSS_WGT = weight;
                        if (isModifySize)
                        {
                            container.LENGTH = length;
                            container.HEIGHT = height;
                            container.WIDTH = width;
                            container.TOTAL_VOLUME = volume;
                        }
                    }

                    //添加操作记录
                    this.AddTallyWorkOrderOperation(workOrderId, "{1}{2}:" + caseId, TallyWorkOrderOperation.Tally_Work_Order_Weight + ",CASE_ID", "", true, "", false);

                    _unitofWork.Commit();
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    _unitofWork.Reset();
                    tran.Rollback();
                    this.AddTallyWorkOrderOperation(workOrderId, "{1}{2}:" + caseId, TallyWorkOrderOperation.Tally_Work_Order_Weight + ",CASE_ID", "", false, "", true);
                    throw ex;
                }

                return string.Empty;
            }
        }
#endif

        public TallyWorkPackingPlanQueryDTO CheckCaseExists(string CaseId)
        {
            var remodel = _repo.GetQueryableByQuery<tally_work_packing_plan>(x => x.CASE_ID == CaseId).FirstOrDefault();
            if (remodel == null)
            {
                throw new BusinessException(C.R("Field_Message_ThisCartonNumberDoesNotExist"));
            }
            else if (remodel.WORK_STATUS == TallyWorkStatus.FQC)
            {
                throw new BusinessException(C.R("Field_Message_ThisCartonHasPassedFQCAndTheStatusCannotBeChanged"));
            }
            else if (!remodel.WORK_STATUS.Equals(TallyWorkStatus.Weigh))
            {
                throw new BusinessException(C.R("Field_Message_ThisWorkOrderHasNotBeenWeighedAndCanNotBeFQCConfirmed"));
            }
            return WmsAutoMapper.Mapper.Map<TallyWorkPackingPlanQueryDTO>(remodel);
        }

        /// <summary>
        /// 单箱FQC确认
        /// </summary>
        /// <param name="workOrderId"></param>
        /// <param name="guid"></param>
        public void FqcCheckConfirm(string workOrderId, string guid)
        {
            using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                //初始化
                Init(workOrderId);
                this.CheckShippingDiseaseType(this.TallyWorkOrder.SHIPPING_ORDER_ID);
                tally_work_packing_plan tallyWorkPackingPlan = _repo.GetByID<tally_work_packing_plan>(guid);
                if (tallyWorkPackingPlan == null)
                {
                    throw new BusinessException(C.R("Field_Message_NoDataWasFoundInTheCartonInformationTable"));
                }
                else if (!tallyWorkPackingPlan.WORK_STATUS.Equals(TallyWorkStatus.Weigh))
                {
                    throw new BusinessException(C.R("Field_Message_ThisWorkOrderHasNotBeenWeighedAndCanNotBeFQCConfirmed"));
                }
                try
                {
                    //1、更新当前装箱明细状态为“ FQC”
                    UpdatePlanFQCStatus(tallyWorkPackingPlan, TallyWorkStatus.FQC);
                    //2、更新下级件装箱明细状态为 FQC
                    if (tallyWorkPackingPlan.IS_CHILD_CASE_ID == "N")
                    {
                        //更新子级装箱单状态
                        UpdateChildPlanFQCStatus(tallyWorkPackingPlan, TallyWorkStatus.FQC);
                    }
                    _unitofWork.Commit();
                    //3、更新当前工单详细状态为“部分FQC ”Or “ FQC”
                    UpdateOrderDetailStatus(workOrderId, TallyWorkStatus.FQC);
                    //4、更新工单状态为“ FQC”Or “部分FQC ”
                    UpdateOrderStatus(this.TallyWorkOrder, TallyWorkStatus.FQC);
                    this.AddTallyWorkOrderOperation(workOrderId, "{1}{2}:" + tallyWorkPackingPlan.CASE_ID, TallyWorkOrderOperation.Tally_Work_Order_FQC + ",CASE_ID", "", true, "", true);
                    //发送消息
                    SendMessage(workOrderId, C.R(""), TallyWorkStatus.FQC);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo(ex.Message);
                    try
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                        this.AddTallyWorkOrderOperation(workOrderId, "{1}{2}:" + tallyWorkPackingPlan.CASE_ID, TallyWorkOrderOperation.Tally_Work_Order_FQC + ",CASE_ID", "", false, "", true);
                    }
                    catch (Exception e)
                    {
                        LogEx.LogDebug(e.Message);
                    }
                    throw;
                }
                finally
                {
                    if (tran != null)
                        tran.Dispose();
                }
            }
        }
        #region FQC确认
        /// <summary>
        /// 更新当前单箱装箱状态
        /// </summary>
        /// <param name="packingPlan"></param>
        /// <param name="operationstatus"></param>
        /// <param name="IsFQC"></param>
        private void UpdatePlanFQCStatus(tally_work_packing_plan packingPlan, int operationstatus, bool IsFQC = true)
        {
            //装箱状态
            packingPlan.WORK_STATUS = operationstatus;
            if (IsFQC)
            {
                packingPlan.FQC_BY = _user.UserID;
                packingPlan.FQC_DATE = DateTime.Now;
            }
            AutoFillModelData(packingPlan);
            _repo.Update(packingPlan);
        }

        /// <summary>
        /// 更新子级单箱装箱状态
        /// </summary>
        /// <param name="packingPlan"></param>
        /// <param name="operationstatus"></param>
        /// <param name="IsFQC"></param>
        private void UpdateChildPlanFQCStatus(tally_work_packing_plan packingPlan, int operationstatus, bool IsFQC = true)
        {
            foreach (tally_work_packing_plan item in _repo.GetQueryableByQuery<tally_work_packing_plan>(x => x.PARENT_CASE_ID == packingPlan.CASE_ID))
            {
                UpdatePlanFQCStatus(item, operationstatus, IsFQC);
            }
        }

        /// <summary>
        /// 更新工单详细状态
        /// </summary>
        /// <param name="OrderId"></param>
        /// <param name="operationstatus"></param>
        /// <param name="isFQC"></param>
        private void UpdateOrderDetailStatus(string OrderId, int operationstatus, bool isFQC = true)
        {
            List<tally_work_order_detail> WorkOrderDetails = _repo.GetByQuery<tally_work_order_detail>(x => x.WORK_ORDER_ID == OrderId);
            List<tally_work_packing_plan> WorkPackingPlans = _repo.GetByQuery<tally_work_packing_plan>(x => x.WORK_ORDER_ID == OrderId, true, true);
            List<tally_packing_plan_detail> WorkPackingPlanDetails = _repo.GetByQuery<tally_packing_plan_detail>(x => x.WORK_ORDER_ID == OrderId, true, true);
            List<tally_work_packing_plan> PartFQCDatas = WorkPackingPlans.Where(x => x.WORK_STATUS == operationstatus).ToList();
            var Guids = PartFQCDatas.Select(x => x.GUID);
            List<tally_packing_plan_detail> PartFQCDetails = WorkPackingPlanDetails.Where(x => Guids.Contains(x.PACKING_PLAN_GUID)).ToList();
            foreach (var item in WorkOrderDetails)
            {
                var PackingPlanDetails = PartFQCDetails.Where(x => x.ORDER_LINE_ID == item.LINE_ID).ToList();
                if (PackingPlanDetails != null && PackingPlanDetails.Any())
                {
                    decimal? qty = PackingPlanDetails.Sum(x => x.PACKING_QTY);
                    if (isFQC)
                        item.WORK_STATUS = item.ORDER_QTY > qty ? TallyWorkStatus.PartFQC : TallyWorkStatus.FQC;
                    else
                        item.WORK_STATUS = item.ORDER_QTY > qty ? TallyWorkStatus.PartWeigh : TallyWorkStatus.Weigh;
                }
                AutoFillModelData(item);
                _repo.Update(item);
            }
            _unitofWork.Commit();
        }

        /// <summary>
        /// The status of a tally work order from its lines: the status of its least advanced line (the order is as far as
        /// its slowest line); New for an order without lines. The lines are loaded when none are handed in.
        /// </summary>
        private int GetOrderStatus(string workOrderId, List<tally_work_order_detail> details = null)
        {
            var lines = (details ?? _repo.GetByQuery<tally_work_order_detail>(n => n.WORK_ORDER_ID == workOrderId)).Where(n => n.WORK_ORDER_ID == workOrderId).ToList();
            return lines.Any() ? lines.Min(n => n.WORK_STATUS) : TallyWorkStatus.New;
        }

        /// <summary>
        /// 更新工单状态
        /// </summary>
        /// <param name="Order"></param>
        /// <param name="operationStep"></param>
        /// <param name="IsForward"></param>
        private void UpdateOrderStatus(tally_work_order Order, int operationStep, bool IsForward = true)
        {
            int nextStatus = GetOrderStatus(Order.WORK_ORDER_ID, this.TallyWorkOrderDetails);
            Order.WORK_STATUS = nextStatus;
            bool isComplete = (nextStatus % 10) == 0;
            var itemStatus = this.TallyWorkStatuss.FirstOrDefault(d => d.STATUS == operationStep);
            if (itemStatus == null)
                throw new BusinessException(string.Format(C.R("ServerError_TallyWorkStatusNotDefine"), operationStep));
            string updateBy = _user.UserID;
            DateTime updateDate = DateTime.Now;
            itemStatus.EXECUTE_B_DATE = itemStatus.EXECUTE_B_DATE.HasValue ? itemStatus.EXECUTE_B_DATE : updateDate;
            if (isComplete)
                itemStatus.EXECUTE_E_DATE = itemStatus.EXECUTE_E_DATE.HasValue ? itemStatus.EXECUTE_E_DATE : updateDate;
            itemStatus.EXECUTE_BY = updateBy;
            if (!IsForward)
            {
                this.TallyWorkStatuss.Where(c => c.SEQ_NO >= itemStatus.SEQ_NO && (c.EXECUTE_B_DATE != null || c.EXECUTE_E_DATE != null)).ToList().ForEach(c =>
                {
                    if (isComplete)
                        c.EXECUTE_B_DATE = null;
                    c.EXECUTE_E_DATE = null;
                    c.EXECUTE_BY = string.Empty;
                    c.UPDATED_BY = updateBy;
                    c.UPDATED_DATE = updateDate;
                });
            }
            itemStatus.UPDATED_BY = updateBy;
            itemStatus.UPDATED_DATE = updateDate;

            AutoFillModelData(Order);
            _unitofWork.Commit();
        }
        #endregion

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="tallyWorkId"></param>
        public void Init(string tallyWorkId)
        {
            _workOrderId = tallyWorkId;
            Reset();
        }

        /// <summary>
        /// 重置相关变量
        /// </summary>
        private void Reset()
        {
            _tallyWorkOrder = null;
            _tallyWorkOrderDetails = null;
            _tallyWorkPackingPlans = null;
            _tallyPackingActualDetails = null;
            _tallyPackingPlanDetails = null;
        }

        #region 延迟加载的数据
        public List<tally_work_packing_plan> TallyWorkPackingPlans
        {
            get
            {
                if (_tallyWorkPackingPlans == null)
                {
                    _tallyWorkPackingPlans = _repo.GetByQuery<tally_work_packing_plan>(p => p.WORK_ORDER_ID == this.TallyWorkOrder.WORK_ORDER_ID) ?? new List<tally_work_packing_plan>();
                }
                return _tallyWorkPackingPlans;
            }
        }

        public List<tally_work_order_detail> TallyWorkOrderDetails
        {
            get
            {
                if (_tallyWorkOrderDetails == null)
                {
                    _tallyWorkOrderDetails = _repo.GetByQuery<tally_work_order_detail>(p => p.WORK_ORDER_ID == this.TallyWorkOrder.WORK_ORDER_ID) ?? new List<tally_work_order_detail>();
                }
                return _tallyWorkOrderDetails;
            }
        }

        public List<tally_work_status> TallyWorkStatuss
        {
            get
            {
                if (_tallyWorkStatus == null)
                {
                    _tallyWorkStatus = _repo.GetByQuery<tally_work_status>(p => p.ORDER_ID == this.TallyWorkOrder.WORK_ORDER_ID) ?? new List<tally_work_status>();
                }
                return _tallyWorkStatus;
            }
        }

        public tally_work_order TallyWorkOrder
        {
            get
            {
                if (_tallyWorkOrder == null)
                {
                    _tallyWorkOrder = _repo.GetByID<tally_work_order>(_workOrderId);
                }
                return _tallyWorkOrder;
            }
        }

        public List<tally_packing_actual_detail> TallyPackingActualDetails
        {
            get
            {
                if (_tallyPackingActualDetails == null)
                {
                    _tallyPackingActualDetails = _repo.GetByQuery<tally_packing_actual_detail>(p => p.WORK_ORDER_ID == _workOrderId) ?? new List<tally_packing_actual_detail>();
                }
                return _tallyPackingActualDetails;
            }
        }

        public List<tally_packing_plan_detail> TallyPackingPlanDetails
        {
            get
            {
                if (_tallyPackingPlanDetails == null)
                {
                    _tallyPackingPlanDetails = _repo.GetByQuery<tally_packing_plan_detail>(p => p.WORK_ORDER_ID == _workOrderId) ?? new List<tally_packing_plan_detail>();
                }
                return _tallyPackingPlanDetails;
            }
        }
        #endregion

        #region 供报关单关联平移后作废的装箱明细回调使用
        /// <summary>
        /// 撤单
        /// </summary>
        /// <returns></returns>
        public SyncResult RevokeOrder(string tallyWorkId)
        {
            SyncResult result = new SyncResult() { IS_OK = "N", DATA_ID = tallyWorkId };
            try
            {
                DeleteTallyPackingPlanAll(tallyWorkId);
                result.IS_OK = "Y";
            }
            catch (Exception ex)
            {
                result.ERROR_MSG = ex.Message;
            }

            return result;
        }
        #endregion
    }
}
