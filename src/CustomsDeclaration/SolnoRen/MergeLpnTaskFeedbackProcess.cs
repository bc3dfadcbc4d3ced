/*
 * Handles device feedback for a task whose order belongs to the Udf module. Init registers the
 * task ID with the related-data provider, and Execute then reads the task's first detail and acts
 * on its DITD_UDF1 code. A loading instruction ships that detail's order whole, and a
 * vehicle-binding task copies the vehicle code from the newest device response into the order's
 * shipping_udf. Init must run before Execute, because every lookup goes through the registered
 * task.
 */
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class MergeLpnTaskFeedbackProcess
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private ITaskRelatedData relatedData;

        public MergeLpnTaskFeedbackProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            relatedData = unity.Resolve<ITaskRelatedData>();
        }

        /// <summary>
        /// The loading instruction is done: the task's shipping order is shipped whole.
        /// </summary>
        private void Shipping()
        {
            unity.Resolve<SCM.WMS7.Service.Common.ApplicationService.ShippingAppService>().ShippingWholeOrder(new System.Collections.Generic.List<string> { TaskDetail.ORDER_ID });
        }

        public void Init(string taskId)
        {
            relatedData.Register(taskId);
        }

        public void Execute()
        {
            // Tasks of other modules and tasks with no detail are ignored, and any other UDF1 code
            // does nothing.
            if (IsUdfModule == false || TaskDetail == null)
                return;

            var udf1 = TaskDetail.DITD_UDF1;
            // "COT002":"装车指令"
            if (udf1 == nameof(DeviceOutTaskType.COT002))
            {
                Shipping();
                return;
            }
            // "CBJ301":"绑定车辆"
            if (udf1 == nameof(DeviceBindVehicleTaskType.CBJ301))
            {
                BindVehicleCode();
            }
        }

        private bool IsUdfModule => relatedData.GetOrder()?.MODULE == Module.Udf.Code();
        private device_interactive_task_detail TaskDetail => relatedData.GetDetails().FirstOrDefault();

        private void BindVehicleCode()
        {
            var respond = GetResponseData();
            // No response, undecodable JSON or an empty vehicle code leaves the order untouched.
            if (string.IsNullOrEmpty(respond?.VehicleCode)) return;

            var shippingUdf = repo.GetByID<shipping_udf>(TaskDetail.ORDER_ID);
            if (shippingUdf != null)
                shippingUdf.SO_UDF25 = respond.VehicleCode;
        }

        public ResponseMessageDTO GetResponseData()
        {
            // Only the newest response row by CREATED_DATE is read. Its RESPONSE_MESSAGE is JSON
            // whose ResponseMessage field is itself a JSON string, so it is deserialized twice.
            var str = repo.GetQueryableByQuery<device_interactive_task_resp>(n =>
                n.DEVICE_INTERACTIVE_TASK_ID == TaskDetail.DEVICE_INTERACTIVE_TASK_ID)
                .OrderByDescending(n => n.CREATED_DATE)
                .FirstOrDefault()?.RESPONSE_MESSAGE;

            try
            {
                var respond = JsonConvert.DeserializeObject<TaskResponseDTO>(str);
                return JsonConvert.DeserializeObject<ResponseMessageDTO>(respond?.ResponseMessage);
            }
            catch
            {
                // ignored
            }

            // Reached when either deserialization throws, for example on malformed JSON, so
            // callers get null instead of an exception.
            return null;
        }
    }
}
