/*
 * Records how much of a tally work order line is packed into a packing plan, and removes those
 * records singly or in batches. Create checks the order line's remaining quantity and the plan. It
 * then inserts a plan detail, moves the packed quantity from remaining to completed on the order
 * line, and saves. The _tallyPackingPlanDetail field carries the working record between methods,
 * so Set, SetParam and the batch loop decide which record Delete removes.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.ITallyWorkOrderService;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.TallyWorkOrderService
{
    public class TallyWorkPackingPlanDetailService: ITallyWorkPackingPlanDetailService
    {
        IWmsWorkContext _unity;
        CrudRepositoryBase _crud;
        UnitOfWork<scmwmsContext> _unitofWork;
        /// <summary>
        /// Shared working record: Create fills it, and Delete removes whatever it holds when its
        /// guid matches.
        /// </summary>
        tally_packing_plan_detail _tallyPackingPlanDetail;
        DTO_LOGIN_USER_INFO _user;


        /// <summary>
        /// 初始化构造函数
        /// </summary>
        public TallyWorkPackingPlanDetailService(IWmsWorkContext unity)
        {
            _unity = unity;
            _crud = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The user is read once here, so every record this instance stamps carries the user
            // who was logged in when the service was built.
            _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
        }

        /// <summary>
        /// 创建数据
        /// </summary>
        public string Create(TallyPackingPlanDetailEditDTO editDto)
        {
            var orderDetail = _crud.Get<tally_work_order_detail>(n =>
                n.WORK_ORDER_ID == editDto.WORK_ORDER_ID && n.LINE_ID == editDto.ORDER_LINE_ID
            );

            if (orderDetail == null)
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException
                        ($"理货单{editDto.WORK_ORDER_ID}，明细{editDto.ORDER_LINE_ID}，不存在");

            // A line with 10 left to pack accepts a PACKING_QTY of up to 10, and 11 throws; the
            // check runs before anything is written.
            if (orderDetail.CAN_PACKING_QTY < editDto.PACKING_QTY)
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException
                        ($"理货单{editDto.WORK_ORDER_ID}，明细{editDto.ORDER_LINE_ID}，包装数有误");

            var packingPlan = _crud.GetByID<tally_work_packing_plan>(editDto.PACKING_PLAN_GUID);
            if (packingPlan == null)
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("包装计划，不存在");



            // The returned GUID is the caller's own when supplied, otherwise a new one.
            editDto.GUID = string.IsNullOrEmpty(editDto.GUID) ? Service.Common.CommonMethod.GenerateGUID() : editDto.GUID;
            DTO.AutoMapper.Extend<TallyPackingPlanDetailEditDTO, tally_work_order_detail>(editDto, orderDetail);
            _tallyPackingPlanDetail = new tally_packing_plan_detail();
            AutoMapperTool.Map<TallyPackingPlanDetailEditDTO, tally_packing_plan_detail>(editDto, _tallyPackingPlanDetail);
            // Defaults run after mapping because EA_UOM_ID copies the UOM_ID that the mapping
            // filled in.
            FullDefaultInfo();
            FullCreateInfo();

            _crud.Insert(_tallyPackingPlanDetail);
            // With 10 remaining and 4 packed, CAN_PACKING_QTY becomes 6 and COMPLETE_PACKING_QTY
            // rises by 4.
            orderDetail.CAN_PACKING_QTY = orderDetail.CAN_PACKING_QTY - editDto.PACKING_QTY;
            orderDetail.COMPLETE_PACKING_QTY = orderDetail.COMPLETE_PACKING_QTY + editDto.PACKING_QTY;

            //获取主从箱
            if("Y" == packingPlan.IS_CHILD_CASE_ID)
            {
                _tallyPackingPlanDetail.CASE_ID = packingPlan.PARENT_CASE_ID;
                _tallyPackingPlanDetail.CHILD_CASE_ID = packingPlan.CASE_ID;
            }
            else
            {
                _tallyPackingPlanDetail.CASE_ID = packingPlan.CASE_ID;
            }

            // A remaining quantity of 0 marks the line Order; anything left, such as 6, marks it
            // PartOrder.
            orderDetail.WORK_STATUS = orderDetail.CAN_PACKING_QTY == 0 ?
                DTO.Enum.TallyWorkStatus.Order : DTO.Enum.TallyWorkStatus.PartOrder;

            // The insert, the quantity changes and the case ids set after Insert are all saved by
            // this one call.
            _unitofWork.DataContext.SaveChanges();
            return editDto.GUID;
        }

        private void FullCreateInfo()
        {
            _tallyPackingPlanDetail.CREATED_BY = _user.UserID;
            _tallyPackingPlanDetail.CREATED_DATE = System.DateTime.Now;
            _tallyPackingPlanDetail.UPDATED_BY = _user.UserID;
            _tallyPackingPlanDetail.UPDATED_DATE = System.DateTime.Now;
        }

        private void FullDefaultInfo()
        {
            _tallyPackingPlanDetail.EA_UOM_ID = _tallyPackingPlanDetail.UOM_ID;
            _tallyPackingPlanDetail.PACK_ID = "STD";
        }

        public List<SyncResult> Delete(List<string> guids)
        {
            var result = new List<SyncResult>();
            // All records are loaded in one query, and each match is placed in the field so that
            // Set skips a second lookup.
            var multies = _crud.GetByIDs<tally_packing_plan_detail>(n => n.GUID, guids);

            foreach (var guid in guids)
            {
                _tallyPackingPlanDetail = multies.FirstOrDefault(n => n.GUID == guid);

                try
                {
                    // Each delete commits on its own, so the ones already deleted stay deleted
                    // when a later guid fails.
                    Delete(guid);
                }
                catch (System.Exception ex)
                {
                    result.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                        DATA_ID = guid
                    });
                }
            }
            // Holds only failures: a guid that was not found, or any exception, adds an entry, and
            // an empty list means every delete succeeded.
            return result;
        }

        /// <summary>
        /// 设置参数，调试用
        /// </summary>
        public void SetParam(tally_packing_plan_detail model)
        {
            // Preloads the record that the next Delete with a matching guid will remove, without
            // reading it again.
            _tallyPackingPlanDetail = model;
        }

        /// <summary>
        /// 删除数据
        /// </summary>
        public void Delete(string guid)
        {
            Set(guid);
            CheckIsExist();
            _crud.Delete(_tallyPackingPlanDetail);
            _unitofWork.Commit(true);
        }

        private void CheckIsExist()
        {
            if (_tallyPackingPlanDetail == null) { throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("数据不存在或已删除"); }
        }

        /// <summary>
        /// 查询
        /// </summary>
        public List<tally_packing_plan_detail> Serach(SearchParameters seachParameters)
        {
            return  _crud.GetByPage<tally_packing_plan_detail>(seachParameters, "", false).ToList();
        }

        private void Set(string guid)
        {
            // Loads by guid unless the record already held has that guid. A matching record set
            // beforehand by the batch loop or SetParam is the one deleted.
            if (_tallyPackingPlanDetail == null || _tallyPackingPlanDetail.GUID != guid)
            {
                _tallyPackingPlanDetail = _crud.GetByID<tally_packing_plan_detail>(guid);
            }
        }
    }
}
