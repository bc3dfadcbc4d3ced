/*
 * Shared base for operation-log processors. It supplies the logged-in user and a CreateOperation
 * step that hands a finished CreateOperationInfo to the module's storage processor, chosen by
 * CreateOperationFactory. The commit is optional. ResourceKeyPlaceholderReplace is a static helper
 * that turns #key# markers in a log text into numbered placeholders.
 */
using Microsoft.Practices.Unity;
using Quantum.Framework;
using Quantum.Framework.IAuth.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.GZ.Contract.WMS7.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Linq;
using System.Text;
using static Quantum.FrameWorkCore.WebUI.C;
using Z.EntityFramework.Plus;

namespace SCM.WMS7.Service.OperationLog.OperationMode
{
    public partial class BaseOperationProcessor
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;
        /// <summary>
        /// 横切事务通用，无需判断，已经经过QS判断了
        /// </summary>
        UnitOfWork<scmwmsContext> _unitOfWork;

        public BaseOperationProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }
        private DTO_LOGIN_USER_INFO user;
        protected DTO_LOGIN_USER_INFO User
        {
            // The user is read from UserContext on the first access and then reused for the
            // lifetime of this instance.
            get
            {
                if (user == null)
                {
                    user = UserContext.GetLoginUser();
                }
                return user;
            }
        }

        /// <summary>
        /// Stores the operation log through the processor of its module, and commits when asked.
        /// </summary>
        protected void CreateOperation(CreateOperationInfo operation, bool isCommit)
        {
            // The processor is chosen from OPERATION_TYPE, so an unknown module throws here before
            // anything is saved or committed.
            unity.Resolve<CreateOperationFactory>().Create(operation.OPERATION_TYPE).SaveOperation(operation);
            if (isCommit)
            {
                _unitOfWork.Commit();
            }
        }

        /// <summary>
        /// 替换，计算参数
        /// </summary>
        public static Tuple<string, string> ResourceKeyPlaceholderReplace(ref string operationLog, int count = 0)
        {
            var attr = new StringBuilder();
            // Worked example: "a #K1# b #K2#" with count 0 becomes "a {0} b #K2#", and the
            // recursive call then turns it into "a {0} b {1}". The result is ("K1,K2", "a {0} b
            // {1}"), and the ref string is left rewritten. Replace swaps every occurrence of a
            // key, so a repeated key shares one placeholder. A lone "#" with no closing mark
            // returns null at that level, while the keys found before it are still returned.
            var keyStartIndex = operationLog.IndexOf("#");
            if (keyStartIndex == -1)
            {
                return null;
            }

            var keyEndIndex = operationLog.IndexOf("#", keyStartIndex + 1);
            if (keyEndIndex == -1)
            {
                return null;
            }
            //多语言Key
            var Key = operationLog.Substring(keyStartIndex, keyEndIndex - keyStartIndex + 1);
            //替换Key为占位符
            var placeholderKey = $"{{{count}}}";
            operationLog = operationLog.Replace(Key, placeholderKey);
            attr.Append(Key);

            count++;

            var recursionAction = ResourceKeyPlaceholderReplace(ref operationLog, count);
            if (recursionAction != null && recursionAction.Item1 != null)
            {
                attr.Append(recursionAction.Item1);
            }
            // The collected keys still carry their "#" marks; splitting on "#" with
            // RemoveEmptyEntries strips them before the keys are joined with commas.
            return new Tuple<string, string>(string.Join(",", attr.ToString().Split(new string[] { "#" }, StringSplitOptions.RemoveEmptyEntries)), operationLog);
        }
    }
}
