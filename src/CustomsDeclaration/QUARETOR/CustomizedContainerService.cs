/*
 * Extends ContainerService with a load-status lifecycle stored in CONTAINER_LOAD_STATUS_SC as
 * ordinal codes of CustomizedLoadStatus, and links containers to a task through CONTAINER_UDF5.
 * The current container record is Order, which is set by Init. Each transition method checks that
 * the record exists, checks its status and the allowed current load status, and then has
 * UpdateLoadStatus write and commit the new code. IncludePicked widens the set of load statuses
 * from which picking is allowed.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public class CustomizedContainerService : ContainerService, ICustomizeContainerService, IContainerService
    {
        /// <summary>
        /// False by default. When true, CheckLoadStatusCanPick also accepts Picked.
        /// </summary>
        private bool isIncludePicked;
        public CustomizedContainerService(IWmsWorkContext unity) : base(unity) { }

        /// <summary>
        /// Hides the base IsPicked with a check against the Picked code. It is false when no record
        /// is loaded.
        /// </summary>
        public new bool IsPicked { get { return Order != null && Order.CONTAINER_LOAD_STATUS_SC == CustomizedLoadStatus.Picked.OrdinalCode(); } }

        public List<string> GetTaskLpns(string taskId)
        {
            var pickingStatus = CustomizedLoadStatus.Picking.OrdinalCode();
            // Returns the ids of containers that are in Picking and tagged with this task in
            // CONTAINER_UDF5.
            return _crud.GetQueryableByQuery<container>(n => n.CONTAINER_LOAD_STATUS_SC == pickingStatus&&n.CONTAINER_UDF5 == taskId).Select(n => n.CONTAINER_ID).ToList();
        }

        public bool IsPickingForTask(string taskId)
        {
            var pickingStatus = CustomizedLoadStatus.Picking.OrdinalCode();
            return Order != null && Order.CONTAINER_LOAD_STATUS_SC == pickingStatus&&Order.CONTAINER_UDF5==taskId;
        }

        public List<container> Get(List<string> containerIds)
        {
            // An empty id list returns an empty list without querying.
            if (containerIds.Count==0)
            {
                return new List<container>();
            }
            return _crud.GetByIDs<container>(n => n.CONTAINER_ID, containerIds);
        }

        public string GetTaskId()
        {
            return Order?.CONTAINER_UDF5;
        }

        public void SaveTaskLpn(string taskId)
        {
            // Only sets the field on the loaded record; neither this method nor ClearTaskLpn calls
            // Update or Commit.
            CheckExist();
            Order.CONTAINER_UDF5 = taskId;
        }

        public void ClearTaskLpn()
        {
            CheckExist();
            Order.CONTAINER_UDF5 =null;
        }

        /// <summary>
        /// Refuses only a container in Putawaying; from any other load status it moves to
        /// Receiving.
        /// </summary>
        public void BeginReceving()
        {
            CheckExist();
            CheckStatusOk();
            CheckLoadStatusIsNotPutawaying();
            UpdateLoadStatus(CustomizedLoadStatus.Receiving);
        }

        /// <summary>
        /// BeginPick and Picked share the same precondition: the current load status is EmptyLoad
        /// or Picking, or also Picked when IncludePicked is on.
        /// </summary>
        public void BeginPick()
        {
            CheckExist();
            CheckStatusOk();
            CheckLoadStatusCanPick();
            UpdateLoadStatus(CustomizedLoadStatus.Picking);
        }

        public void Picked()
        {
            CheckExist();
            CheckStatusOk();
            CheckLoadStatusCanPick();
            UpdateLoadStatus(CustomizedLoadStatus.Picked);
        }

        /// <summary>
        /// Moves to Putawaying without checking the current load status.
        /// </summary>
        public void BeginPutaway()
        {
            CheckExist();
            CheckStatusOk();
            UpdateLoadStatus(CustomizedLoadStatus.Putawaying);
        }

        public void CheckEmptyLoadInTheWarehouse()
        {
            CheckLoadStatus(CustomizedLoadStatus.EmptyLoad);
        }

        /// <summary>
        /// The numbers are the stored codes. Putawaying = 1020 matches the "1020" literal that
        /// CreatePutawayTaskBySkuContainerProcess compares and writes.
        /// </summary>
        enum CustomizedLoadStatus
        {
            [System.ComponentModel.Description("在途空载")]
            EmptyLoad = 10,
            [System.ComponentModel.Description("收货中")]
            Receiving = 1010,
            [System.ComponentModel.Description("上架中")]
            Putawaying = 1020,
            [System.ComponentModel.Description("拣货中")]
            Picking = 1030,
            [System.ComponentModel.Description("拣货")]
            Picked = 1040,
        }

        private void UpdateLoadStatus(CustomizedLoadStatus toStatus)
        {
            // Writing the same status returns early without filling audit data, updating or
            // committing, so repeated transitions do nothing. Any real change is committed
            // immediately.
            if (Order.CONTAINER_LOAD_STATUS_SC == toStatus.OrdinalCode()) { return; }
           
            Order.CONTAINER_LOAD_STATUS_SC = toStatus.OrdinalCode();
            this.AutoFillModelData(Order);
            _unitofWorkWrap.Update(Order);
            _unitofWorkWrap.Commit();
        }

        private void CheckLoadStatusIsNotPutawaying()
        {
            CheckNotLoadStatus(CustomizedLoadStatus.Putawaying);
        }

        private void CheckNotLoadStatus(CustomizedLoadStatus status)
        {
            if (Order.CONTAINER_LOAD_STATUS_SC == status.OrdinalCode())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format("{0}[{1}]{2}".R(), nameof(Order.CONTAINER_ID).R(), Order.CONTAINER_ID, status.GetDescription()));
            }
        }

        private void CheckLoadStatusCanPick()
        {
            // Capacity 3 leaves room for Picked, which is added only when isIncludePicked is set.
            var status = new List<CustomizedLoadStatus>(3) { CustomizedLoadStatus.EmptyLoad, CustomizedLoadStatus.Picking };
            if (isIncludePicked)
            {
                status.Add(CustomizedLoadStatus.Picked);
            }

            CheckLoadStatus(status.ToArray());
        }

        private void CheckLoadStatus(params CustomizedLoadStatus[] status)
        {
            // Throws when the current code matches none of the allowed codes, and the message
            // lists the descriptions of every allowed status.
            if (Order.CONTAINER_LOAD_STATUS_SC.IsNotIn(status.Select(n => n.OrdinalCode()).ToArray()))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format("{0}[{1}]不是{2}".R(), nameof(Order.CONTAINER_ID).R(), Order.CONTAINER_ID, status.Select(n => n.GetDescription()).ToList().Plain()));
            }
        }

        public void CheckLoadStatusPicked()
        {
            CheckLoadStatus(CustomizedLoadStatus.Picked);
        }

        public void CheckCanPick()
        {
            CheckExist();
            CheckStatusOk();
            CheckLoadStatusCanPick();
        }

        public void IncludePicked(bool isIncludePicked)
        {
            this.isIncludePicked = isIncludePicked;
        }

        public void CancelPick()
        {
            CheckExist();
            CheckStatusOk();
            // Only a Picked container can be cancelled; it goes back to Picking.
            CheckLoadStatus(CustomizedLoadStatus.Picked);
            UpdateLoadStatus(CustomizedLoadStatus.Picking);
        }

        public void ReOpen()
        {
            CheckExist();
            CheckStatusOk();
            // Resets any container to EmptyLoad whatever its current load status.
            UpdateLoadStatus(CustomizedLoadStatus.EmptyLoad);
        }

    }
}
