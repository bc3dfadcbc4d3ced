/*
 * Builds a standard CRUD operation-log record from an OperationInfo and stores it through the base
 * class. Log keeps the input in a field, checks it, and assembles a CreateOperationInfo. That
 * record holds the warehouse, a new GUID, the current user and time, the module and status, a
 * template with comma-separated parameters, and the rendered text. It then saves the record and
 * commits when IsCommit is set.
 */
using Microsoft.Practices.Unity;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System;
using SCM.WMS7.Service.Common.EFEx;
using static Quantum.FrameWorkCore.WebUI.C;


namespace SCM.WMS7.Service.OperationLog.OperationMode
{
  public class DefaultOperationProcessor:BaseOperationProcessor
    {
        private IWmsWorkContext unity;

        /// <summary>
        /// 操作日志传入的参数
        /// </summary>
        private OperationInfo operation;
        public DefaultOperationProcessor(IWmsWorkContext unity) : base(unity)
        {
            this.unity = unity;
        }
        /// <summary>
        /// Init must run first, because both checks and the generation step read the stored field
        /// rather than the argument.
        /// </summary>
        public void Log(OperationInfo operation)
        {
            Init(operation);
            //设计的操作模板
            CheckOperationExist();
            CheckOperationRequire();
            GenerateOperation();
            CreateOperation(GenerateOperation(),this.operation.IsCommit);
        }
        private void Init(OperationInfo operation)
        {
            this.operation=operation;
        }
        /// <summary>
        /// 生成操作日志
        /// </summary>
        /// <returns></returns>
        private CreateOperationInfo GenerateOperation()
        {
            // OPERATION_LOG is rendered from the same template and parameters that are stored
            // beside it, so the three fields stay consistent.
            var create = new CreateOperationInfo()
            {
                WH_ID = CommonMethod.GetWhGid(unity),
                OPERATION_ID = Guid.NewGuid().ToString("N"),
                BUSSINESS_ID = operation.BussnessId,
                OPERATION_USER = User.UserID,
                OPERATION_USER_NAME = User.UserName,
                OPERATION_TYPE = operation.OperationModule.ToString(),
                OPERATION_DATE = DateTime.Now,
                OPERATION_NAME = operation.OperationModule.GetDescription(),
                OPERATION_STATUS = operation.Status != null ? operation.Status.Value.GetDescription():OperationStatus.Success.GetDescription(),
                OPERATION_TEMPALATE = GenerateOperationLog().Item1,
                OPERATION_LOG = CommonMethod.ConvertOperationLog(new CreateOperationInfo() { OPERATION_TEMPALATE = GenerateOperationLog().Item1, OPERATION_PAR = GenerateOperationLog().Item2 }),
                OPERATION_PAR = GenerateOperationLog().Item2,
                WHOLE_LOG = operation.WholeLog,
                OPERATION_STATUS_CODE = operation.Status != null ? operation.Status.Value.Ordinal():OperationStatus.Success.Ordinal()
            };
            return create;

        }

        /// <summary>
        /// 生成操作日志，如果是大小写类型，则扩展的Enum转化无法做到首字母小写。
        /// </summary>
        /// <returns></returns>
        private Tuple<string, string> GenerateOperationLog()
        {
            // Parameters are comma-separated: for example, "ModDesc,ModDesc,OpDesc" fills
            // "【{0}】{1}{2}". With line ids "10,20", the template becomes "【{0}】{1}{2}{3}:10,20",
            // and a fourth parameter labels the line numbers.
            var CRUDTemplete = new Tuple<string, string>("【{0}】{1}{2}", $"{operation.OperationModule.GetDescription()}" + "," + $"{operation.OperationModule.GetDescription()}" + "," + $"{operation.Operation.GetDescription()}");
            if (!string.IsNullOrEmpty(operation.BussnessLineIds))
            {
                CRUDTemplete = new Tuple<string, string>("【{0}】{1}{2}{3}:" + operation.BussnessLineIds, $"{operation.OperationModule.GetDescription()}" + "," + $"{operation.OperationModule.GetDescription()}" + "," + $"{operation.Operation.GetDescription()}" + ",行号");
            }
            return CRUDTemplete;
        }

        /// <summary>
        /// 操作id必传
        /// </summary>
        private void CheckOperationRequire()
        {
            if (string.IsNullOrEmpty(operation.BussnessId))
            {
                throw new BusinessException(R("操作日志ID不能为空"));
            }
        }
        private void CheckOperationExist()
        {
            // Init accepts null, so this check is the first point at which a missing OperationInfo
            // is rejected.
            if(operation == null)
            {
                throw new BusinessException(R("操作日志数据不能为空"));
            }
        }
    }
}
