/*
 * Manages location pre-allocations (receipt_loc_appointment) for one receipt. Init records the
 * receipt id and registers it with CacheReceiptRelatedData. The Receipt property reads the receipt
 * header from that cache on every access, and the checks use it. GenerateLocAppointments turns a
 * list of empty locations into one row per location or one row per zone. Create maps such rows to
 * entities and batch-inserts them. Cancel and Close run their checks in a fixed order, call
 * ReleaseLoc, then delete or close the rows and commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Transfer;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Inbound
{
    public partial class ReceiptLocAppointmentService : IReceiptLocAppointmentService
    {
        private IWmsWorkContext unity = DependencyContext.Resolve<IWmsWorkContext>();
        private UnitOfWorkWrap<scmwmsContext> unitOfWork = new UnitOfWorkWrap<scmwmsContext>();
        private CrudRepositoryBase repo = new CrudRepositoryBase();
        private BaseService baseService = new BaseService();
        private string receiptId;
        private CacheReceiptRelatedData cacheReceiptData = DependencyContext.Resolve<CacheReceiptRelatedData>();//缓存工具

        /// <summary>
        /// Not stored in a field: every access asks the cache, so it reflects the receipt
        /// registered by Init.
        /// </summary>
        public receipt Receipt => cacheReceiptData.GetOrder();

        public void Init(string receiptId)
        {
            // Must run before the other methods. receiptId goes into generated rows and the delete
            // and update filters, and Receipt reads what this registration puts in the cache.
            this.receiptId = receiptId;
            //初始化时自动查询交接单头信息，方便后面的验证
            cacheReceiptData.Register(receiptId, null, null, null);
        }
        /// <summary>
        /// 查询交接单下存在的库位预分配信息
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public List<receipt_loc_appointment> Search(SearchParameters parameters)
        {
            // Paging and filtering come entirely from parameters; the receipt id held by this
            // instance plays no part.
            return repo.GetByPage<receipt_loc_appointment>(parameters).ToList();
        }
        /// <summary>
        /// 根据可用库位记录成员生成可直接写入到数据库的预分配信息
        /// </summary>
        /// <param name="appointmentMode"></param>
        /// <param name="type"></param>
        /// <param name="locations"></param>
        /// <param name="putawayRuleId"></param>
        /// <returns></returns>
        private List<ReceiptLocAppointmentQueryDTO> GenerateLocAppointments(
            List<v_empty_location> locations, 
            string appointmentMode, 
            string type, 
            string putawayRuleId = null)
        {
            // Example: locations A1 and A2 in zone Z1 and B1 in zone Z2 give three rows of
            // quantity 1 in Loc mode. In Area mode they give two rows, Z1 with quantity 2 and Z2
            // with quantity 1.
            if (appointmentMode == LocAppointmentMode.Loc.Code())
            {
                //按库位进行分配的语句，每个可用库位分配一条记录
                return locations.Select(x => new ReceiptLocAppointmentQueryDTO
                {
                    GUID = CommonMethod.GenerateGUID(),
                    RECEIPT_ID = receiptId,
                    APPOINTMENT_TYPE = type,
                    APPOINTMENT_MODE = appointmentMode,
                    APPOINTMENT_QTY = 1,
                    LOC = x.LOC,
                    ZONE_ID = x.ZONE_ID,
                    PUTAWAY_RULE_ID = putawayRuleId
                })
                .ToList();
            }
            else if (appointmentMode == LocAppointmentMode.Area.Code())
            {
                //按区域进行分配的语句，每个可用区域分配一条记录
                return locations.GroupBy(x => x.ZONE_ID)
                .Select(x => new ReceiptLocAppointmentQueryDTO
                {
                    GUID = CommonMethod.GenerateGUID(),
                    RECEIPT_ID = receiptId,
                    APPOINTMENT_TYPE = type,
                    APPOINTMENT_MODE = appointmentMode,
                    APPOINTMENT_QTY = x.Count(),
                    ZONE_ID = x.Key,
                    PUTAWAY_RULE_ID = putawayRuleId,
                })
                .ToList();
            }
            else
            {
                //没有对应模式，直接返回空
                return null;
            }
        }

        /// <summary>
        /// Only a new receipt that is already pre-allocated can be cancelled, and the checks run in
        /// that order. ReleaseLoc is called before the delete, so it runs while the receipt's
        /// appointment rows still exist. The allocation status is then set on the cached receipt,
        /// and everything ends with one commit.
        /// </summary>
        public void Cancel()
        {
            //检查交接单是否存在
            CheckReceiptExist();
            //检查交接单状态是否是新建
            CheckReceiptIsOpen();
            //检查交接单是否已经进行了预分配
            CheckReceiptIsAppointmented();
            //先释放可用库位
            ReleaseLoc();
            //再删除
            repo.BatchDelete<receipt_loc_appointment>(x => x.RECEIPT_ID == this.receiptId);
            //修改分配状态为未分配
            Receipt.LOC_APPOINMENT_STATUS_SC = LocAppoinmentStatus.NotAppointment.Ordinal();
            unitOfWork.Commit();
        }

        /// <summary>
        /// Unlike Cancel, this doesn't check the receipt status and keeps the rows, setting them to
        /// Closed. CheckAppointmentIsClosed runs before anything is released.
        /// </summary>
        public void Close()
        {
            //检查交接单是否存在
            CheckReceiptExist();
            //检查交接单状态是否是已预分配
            CheckReceiptIsAppointmented();
            //检索是否已超时关闭
            CheckAppointmentIsClosed();
            //释放可用库位
            ReleaseLoc();
            //修改分配
            QueryModel query = new QueryModel();
            // The update covers every appointment row of the receipt, whatever its current status.
            query.Items.Add(new ConditionItem { Field = nameof(receipt_loc_appointment.RECEIPT_ID), Value = receiptId });
            var status = LocAppointmentDetailStatus.Closed.Ordinal();
            unitOfWork.BatchUpdate<receipt_loc_appointment>(query, x => new receipt_loc_appointment {STATUS = status});
            unitOfWork.Commit();
        }

        /// <summary>
        /// 批量创建库位预分配信息
        /// </summary>
        /// <param name="editDtos"></param>
        private void Create(List<ReceiptLocAppointmentQueryDTO> editDtos)
        {
            List<receipt_loc_appointment> models = WmsAutoMapper.Mapper.Map<List<receipt_loc_appointment>>(editDtos);
            foreach (var model in models)
            {
                // Any GUID already on the DTOs is replaced, and every row starts as New, whatever
                // status the DTO had.
                model.GUID = CommonMethod.GenerateGUID();
                model.STATUS = LocAppointmentDetailStatus.New.Ordinal();
                baseService.AutoFillModelData(model);
            }
            // Only inserts; committing is left to the caller.
            repo.BatchInsert<receipt_loc_appointment>(models.ToArray());
        }
        /// <summary>
        /// 检查交接单是否存在，实际上需要经过一步查询
        /// </summary>
        private void CheckReceiptExist()
        {
            // Each access goes through the cache, so this is where the receipt is actually looked
            // up.
            if (Receipt == null)
            {
                throw new BusinessException(C.R("ReceiptLocAppointmentService_Check4"));
            }
        }
        /// <summary>
        /// 检查交接单状态是否是新建
        /// </summary>
        private void CheckReceiptIsOpen()
        {
            // Cancel allows undoing pre-allocation only while the receipt itself is still new.
            if (Receipt.RECEIPT_STATUS_SC != CommonStatus.New)
            {
                throw new BusinessException(C.R("ReceiptLocAppointmentService_Check5"));
            }
        }
        /// <summary>
        /// 检查交接单是否已预分配
        /// </summary>
        private void CheckReceiptIsAppointmented()
        {
            // Both Cancel and Close require the receipt to be in the pre-allocated state.
            if (Receipt.LOC_APPOINMENT_STATUS_SC != LocAppoinmentStatus.Appointmented.Ordinal())
            {
                throw new BusinessException(C.R("ReceiptLocAppointmentService_Check6"));
            }
        }
    }
}
