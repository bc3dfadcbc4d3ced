/*
 * Runs the owner check and then the max-LPN check against one receipt and location, stopping at
 * the first failure. Callers set the receipt and location with Init, call Validation, and on a
 * false result read the failing message from GetErrorMsg.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.Dradera.LocValidation
{
    public class ReceivingValidation 
    {
        private string _receiptId;
        private string _locId;
        private List<ILocValidation> _processors;
        /// <summary>
        /// Assigned only when a check fails and never cleared, so it keeps the message from the
        /// most recent failure.
        /// </summary>
        string errorMsg;
       public ReceivingValidation( CustomerValidation customerValidation, MaxLpnQtyValidation lpnQtyValidation)
        {
            // The order of the Add calls sets the run order: ownership is checked before LPN
            // capacity.
            _processors = new List<ILocValidation>();
            Add(customerValidation);
            Add(lpnQtyValidation);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="locId"></param>
        public void Init(string receiptId, string locId)
        {
            _receiptId = receiptId;
            _locId = locId;
        }

        /// <summary>
        /// 添加验证项
        /// </summary>
        /// <param name="process"></param>
        private void Add(ILocValidation process)
        {
            _processors.Add(process);
        }

        /// <summary>
        /// 启动容器里的执行动作
        /// </summary>
        public bool Validation()
        {
            foreach (var process in _processors)
            {
                // Each check's Init runs here, just before its Validate, using the ids stored by
                // this class's Init. It sits outside the try, so an exception it throws reaches
                // the caller instead of producing false.
                process.Init(_receiptId, _locId);
                try
                {
                    process.Validate();
                }
                catch (System.Exception ex)
                {
                    // Any exception from Validate is logged and its message kept, and the
                    // remaining checks are skipped.
                    LogEx.LogError(ex.Message);
                    errorMsg = ex.Message;
                    return false;
                }
            }
            // True only when every check's Validate returned without throwing.
            return true;
        }
        public string GetErrorMsg()
        {
            return errorMsg;
        }
    }
}
