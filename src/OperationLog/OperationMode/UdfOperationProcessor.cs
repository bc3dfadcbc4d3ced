/*
 * Records a user-defined operation log. Log keeps the input in a field, validates it, builds a
 * CreateOperationInfo and passes it with the commit flag to the base CreateOperation. The checks
 * and the builder all read that field, so Init has to run first. Each call overwrites the field.
 */
using System;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using Quantum.Framework;

namespace SCM.WMS7.Service.OperationLog.OperationMode
{
    public class UdfOperationProcessor : BaseOperationProcessor
    {
        private IWmsWorkContext unity;
        private UdfOperationInfo operation;

        public UdfOperationProcessor(IWmsWorkContext unity)
            : base(unity)
        {
            this.unity = unity;
        }

        public void Log(UdfOperationInfo operation)
        {
            Init(operation);
            // The null check must come before CheckOperationRequire, which reads the operation's
            // members.
            CheckOperationExist();
            CheckOperationRequire();

            CreateOperation(GenerateOperation(), operation.IsCommit);
        }

        private void Init(UdfOperationInfo operation)
        {
            this.operation = operation;
        }

        private CreateOperationInfo GenerateOperation()
        {
            return new CreateOperationInfo()
            {
                WH_ID = CommonMethod.GetWhGid(unity),
                OPERATION_ID = Guid.NewGuid().ToString("N"),
                BUSSINESS_ID = operation.BussnessId,
                OPERATION_USER = User.UserID,
                OPERATION_USER_NAME = User.UserName,
                OPERATION_STATUS = operation.Status != null ? operation.Status.Value.GetDescription() : OperationStatus.Success.GetDescription(),
                OPERATION_TYPE = operation.OperationModule.ToString(),
                OPERATION_DATE = DateTime.Now,
                OPERATION_NAME = operation.OperationModule.GetDescription(),
                OPERATION_TEMPALATE = GenerateOperationLog().Item1,
                OPERATION_LOG = CommonMethod.ConvertOperationLog(new CreateOperationInfo() { OPERATION_TEMPALATE = GenerateOperationLog().Item1, OPERATION_PAR = GenerateOperationLog().Item2 }),
                OPERATION_PAR = GenerateOperationLog().Item2,
            };
        }

        /// <summary>
        /// Returns a pair of template and parameters; GenerateOperation uses them for both the
        /// stored fields and OPERATION_LOG.
        /// </summary>
        private Tuple<string, string> GenerateOperationLog()
        {
            string template = operation.OperationLog;

            var parTpl = ResourceKeyPlaceholderReplace(ref template, 1);
            // The template is prefixed with "【{0}】" and the parameters start with the module
            // description. Starting the placeholder replacement at 1 leaves slot 0 for that module
            // name.
            return new Tuple<string, string>("【{0}】" + parTpl.Item2, operation.OperationModule.GetDescription() + "," + parTpl.Item1);
        }

        private void CheckOperationRequire()
        {
            if (string.IsNullOrEmpty(operation.BussnessId))
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("操作业务ID不能为空"));
            }

            if (string.IsNullOrEmpty(operation.OperationModule.ToString()))
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("操作日志模块不能为空"));
            }
            if (string.IsNullOrEmpty(operation.OperationLog))
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("操作日志文本信息不能为空"));
            }
        }

        private void CheckOperationExist()
        {
            if (operation == null)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("操作日志数据不能为空"));
            }
        }

    }
}
