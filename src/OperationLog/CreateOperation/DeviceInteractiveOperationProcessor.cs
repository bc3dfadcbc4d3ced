/*
 * Saves a device-interaction operation log. The mapped row gets the business id as task id and the
 * operation id as GUID, and its status number is translated to a device status code. The full
 * operation log is also saved.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extension;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.OperationLog.CreateOperation
{
    public class DeviceInteractiveOperationProcessor : ICreateOperation
    {
        private CrudRepositoryBase repo;

        public DeviceInteractiveOperationProcessor(CrudRepositoryBase repo)
        {
            this.repo = repo;

        }

        public void SaveOperation(CreateOperationInfo operation)
        {
            var model = WmsAutoMapper.Mapper.Map<CreateOperationInfo, device_interactive_operation>(operation);
            model.DEVICE_INTERACTIVE_TASK_ID = operation.BUSSINESS_ID;
            // The mapped status is overwritten with the translated code from GetStatusCode.
            model.OPERATION_STATUS_CODE = GetStatusCode(operation.OPERATION_STATUS_CODE);
            model.WHOLE_LOG = operation.WHOLE_LOG;//操作流日志全量保存
            model.GUID = operation.OPERATION_ID;
            repo.Insert(model);
        }

        private int GetStatusCode(int operationStatus)
        {
            // Success and PartSuccess both give 30 and Failure gives 150. Any other or unparsable
            // status falls through to 0.
            var status = operationStatus.ToString().ToEnum<OperationStatus>();
            if (status != null)
            {
                switch (status)
                {
                    case OperationStatus.PartSuccess:
                        {
                            return 30;
                        }
                    case OperationStatus.Success:
                        {
                            return 30;
                        }
                    case OperationStatus.Failure:
                        {
                            return 150;
                        }
                    default:
                        break;
                }
            }

            return 0;
        }
    }
}
