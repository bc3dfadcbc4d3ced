/*
 * Reads and writes abnormal work orders, their lines and their per-status track rows. Queries go
 * through repo, while inserts, updates and deletes are handed to unitOfWorkWrap, and each public
 * write method ends with one Commit call. An order must exist before its lines or status are
 * changed: Edit, CreateDetail, UpdateStatus and Delete all look it up through GetExist and throw a
 * BusinessException when it is absent. The order id ties orders, lines and status rows together,
 * while a single line is addressed by its GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 异常工单服务: abnormal work orders, their lines and their status track. Changes go through the
    /// request's unit of work; callers that batch (AbnormalWorkOrderAppService) hold the commit back
    /// with ProhibitCommit and commit once.
    /// </summary>
    public class AbnormalWorkOrderService : IAbnormalWorkOrderService
    {
        /// <summary>
        /// Work context of the current call; AutoFillModelData, the system code lookup, service
        /// resolution and SendMessage all take it.
        /// </summary>
        private readonly IWmsWorkContext unity;
        /// <summary>
        /// Source of the plain reads; only GetExist falls back to unitOfWorkWrap when repo finds no
        /// order.
        /// </summary>
        private readonly CrudRepositoryBase repo;
        /// <summary>
        /// Takes every insert, update and delete made here; each write method finishes by calling
        /// its Commit.
        /// </summary>
        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public AbnormalWorkOrderService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        /// <summary>
        /// Publishes the event messages the order changes left waiting.
        /// </summary>
        public void SendMessage()
        {
            AppServiceCommon.SendMessage(unity);
        }

        /// <summary>
        /// Returns the page that GetByPage selects for the given parameters, as a list.
        /// </summary>
        public List<abnormal_work_order> Search(SearchParameters search)
        {
            return repo.GetByPage<abnormal_work_order>(search).ToList();
        }

        /// <summary>
        /// Returns the ids of all orders the query matches; no paging is applied here.
        /// </summary>
        public List<string> SearchIds(QueryModel search)
        {
            return repo.GetQueryableByQuery<abnormal_work_order>().Where(search).Select(n => n.ABNORMAL_WORK_ORDER_ID).ToList();
        }

        public List<abnormal_work_order_detail> SearchDetail(SearchParameters search)
        {
            return repo.GetByPage<abnormal_work_order_detail>(search).ToList();
        }

        /// <summary>
        /// Same as SearchDetail's filter but unpaged, returning only the line GUIDs.
        /// </summary>
        public List<string> SearchDetailIds(QueryModel search)
        {
            return repo.GetQueryableByQuery<abnormal_work_order_detail>().Where(search).Select(n => n.GUID).ToList();
        }

        /// <summary>
        /// Plain lookup by key; GetExist adds a fallback query and an error when nothing is found.
        /// </summary>
        public abnormal_work_order Get(string orderId)
        {
            return repo.GetByID<abnormal_work_order>(orderId);
        }

        /// <summary>
        /// Creates the order in status New, with one status-track row per code of the AbnormalStatus
        /// system code table (the New row stamped as started), and returns its new id.
        /// </summary>
        public string Create(AbnormalWorkOrderEditDTO editDto)
        {
            var order = WmsAutoMapper.Mapper.Map<AbnormalWorkOrderEditDTO, abnormal_work_order>(editDto);
            // The id always comes from the ABNORMAL_WORK_ORDER number sequence, overwriting any id
            // mapped from the DTO.
            order.ABNORMAL_WORK_ORDER_ID = NextNumGenService.GetInstance().GenNextNumStr("ABNORMAL_WORK_ORDER");
            // A new order starts in New whatever status the DTO carried.
            order.ABNORMAL_STATUS_SC = AbnormalStatus.New;
            CommonMethod.AutoFillModelData(order, unity);
            unitOfWorkWrap.Insert(order);

            // Both STATUS and SEQ_NO come from the code's key, so every key must parse as an
            // integer or int.Parse throws; key "10" gives STATUS 10 and SEQ_NO 10.
            foreach (var statusItem in CommonMethod.GetSysCodeDictonary("AbnormalStatus", unity))
            {
                var status = new abnormal_work_order_status
                {
                    ABNORMAL_WORK_ORDER_ID = order.ABNORMAL_WORK_ORDER_ID,
                    STATUS = int.Parse(statusItem.Key),
                    STATUS_NAME = statusItem.Value,
                    SEQ_NO = int.Parse(statusItem.Key),
                };
                // The string key is compared with AbnormalStatus.New, so only the New row is
                // stamped now; the other rows keep null dates until UpdateStatus moves forward to
                // them.
                if (statusItem.Key == AbnormalStatus.New)
                {
                    status.EXECUTE_B_DATE = DateTime.Now;
                    status.EXECUTE_E_DATE = DateTime.Now;
                }
                CommonMethod.AutoFillModelData(status, unity);
                unitOfWorkWrap.Insert(status);
            }
            // The order and all its track rows are followed by a single Commit.
            unitOfWorkWrap.Commit();
            return order.ABNORMAL_WORK_ORDER_ID;
        }

        /// <summary>
        /// Maps the DTO onto the loaded order so mapped fields take its values, then saves; an
        /// unknown id throws in GetExist before anything is mapped.
        /// </summary>
        public void Edit(AbnormalWorkOrderEditDTO editDto)
        {
            var order = GetExist(editDto.ABNORMAL_WORK_ORDER_ID);
            WmsAutoMapper.Mapper.Map(editDto, order);
            CommonMethod.AutoFillModelData(order, unity, autoCreated: false);
            unitOfWorkWrap.Update(order);
            unitOfWorkWrap.Commit();
        }

        public abnormal_work_order_detail GetDetail(string guid)
        {
            return repo.Get<abnormal_work_order_detail>(n => n.GUID == guid);
        }

        public List<abnormal_work_order_detail> GetDetails(string orderId)
        {
            return repo.GetByQuery<abnormal_work_order_detail>(n => n.ABNORMAL_WORK_ORDER_ID == orderId);
        }

        /// <summary>
        /// Adds a line to an existing order and returns its GUID. A line without LINE_ID takes the
        /// order's next one.
        /// </summary>
        public string CreateDetail(AbnormalWorkOrderDetailEditDTO editDto)
        {
            // Throws for an unknown order id before the line is built.
            GetExist(editDto.ABNORMAL_WORK_ORDER_ID);
            var detail = WmsAutoMapper.Mapper.Map<AbnormalWorkOrderDetailEditDTO, abnormal_work_order_detail>(editDto);
            // The GUID is always generated here, replacing any GUID mapped from the DTO.
            detail.GUID = CommonMethod.GenerateGUID();
            if (!editDto.LINE_ID.HasValue)
            {
                detail.LINE_ID = GetDetails(editDto.ABNORMAL_WORK_ORDER_ID).Select(n => n.LINE_ID).DefaultIfEmpty(0).Max() + 1;
            }
            CommonMethod.AutoFillModelData(detail, unity);
            unitOfWorkWrap.Insert(detail);
            unitOfWorkWrap.Commit();
            return detail.GUID;
        }

        public void EditDetail(AbnormalWorkOrderDetailEditDTO editDto)
        {
            var detail = GetDetailExist(editDto.GUID);
            // LINE_ID is kept before mapping and restored after it, so an edit never renumbers a
            // line even when the DTO carries another LINE_ID.
            var lineId = detail.LINE_ID;
            WmsAutoMapper.Mapper.Map(editDto, detail);
            detail.LINE_ID = lineId;
            CommonMethod.AutoFillModelData(detail, unity, autoCreated: false);
            unitOfWorkWrap.Update(detail);
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Moves the order to the status the DTO carries. On its status track the step status is
        /// stamped as done going forward and cleared going back, and the move is written to the
        /// operation log.
        /// </summary>
        public void UpdateStatus(AbnormalWorkOrderEditDTO editDto, decimal status, bool isForward, OperationLog.Operation operation)
        {
            var order = GetExist(editDto.ABNORMAL_WORK_ORDER_ID);
            // The status argument never changes the order itself; it only selects the track row
            // below.
            WmsAutoMapper.Mapper.Map(editDto, order);
            CommonMethod.AutoFillModelData(order, unity, autoCreated: false);
            unitOfWorkWrap.Update(order);

            // With no track row for this status the order is still updated and logged; only the
            // track stays as it was.
            var step = repo.Get<abnormal_work_order_status>(n => n.ABNORMAL_WORK_ORDER_ID == order.ABNORMAL_WORK_ORDER_ID && n.STATUS == status);
            if (step != null)
            {
                // Forward keeps a begin date already set and fills it only when empty, and always
                // sets the end to now; back clears both. Forward at 9:00 on a fresh step gives
                // begin 9:00 and end 9:00, a second forward at 9:30 keeps begin 9:00 and sets end
                // 9:30.
                step.EXECUTE_B_DATE = isForward ? step.EXECUTE_B_DATE ?? DateTime.Now : null;
                step.EXECUTE_E_DATE = isForward ? DateTime.Now : null;
                CommonMethod.AutoFillModelData(step, unity, autoCreated: false);
                unitOfWorkWrap.Update(step);
            }

            // Log is called before Commit, with the status fixed to Success.
            unity.Resolve<IOperationLogProcessor>().Log(new OperationInfo
            {
                BussnessId = order.ABNORMAL_WORK_ORDER_ID,
                OperationModule = OperationModule.ABNORMAL,
                Operation = operation,
                Status = OperationStatus.Success,
            });
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Deletes the order with its status track; its lines go through DeleteDetails.
        /// </summary>
        public void Delete(string orderId)
        {
            var order = GetExist(orderId);
            // The track rows are queued for deletion ahead of the order row, and one Commit
            // follows both.
            unitOfWorkWrap.Delete(repo.GetByQuery<abnormal_work_order_status>(n => n.ABNORMAL_WORK_ORDER_ID == orderId));
            unitOfWorkWrap.Delete(order);
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Throws through GetDetailExist when the GUID matches no line.
        /// </summary>
        public void DeleteDetail(string guid)
        {
            unitOfWorkWrap.Delete(GetDetailExist(guid));
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Unlike DeleteDetail, no existence check is made; it deletes whatever lines GetDetails
        /// returns for the id.
        /// </summary>
        public void DeleteDetails(string orderId)
        {
            unitOfWorkWrap.Delete(GetDetails(orderId));
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Tries repo first and then unitOfWorkWrap's query; only when both give nothing does it
        /// throw a BusinessException naming the id.
        /// </summary>
        private abnormal_work_order GetExist(string orderId)
        {
            var order = Get(orderId) ?? unitOfWorkWrap.GetByQuery<abnormal_work_order>(n => n.ABNORMAL_WORK_ORDER_ID == orderId).FirstOrDefault();
            if (order == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("ABNORMAL_WORK_ORDER_ID"), orderId));
            }
            return order;
        }

        /// <summary>
        /// Same check for a line, but through repo only; a missing GUID throws a BusinessException
        /// naming it.
        /// </summary>
        private abnormal_work_order_detail GetDetailExist(string guid)
        {
            var detail = GetDetail(guid);
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("GUID"), guid));
            }
            return detail;
        }
    }
}
