/*
 * Holds string constants that name special operations, and each value matches its field name. The
 * Description attribute on each constant carries a display label that reflection can read from the
 * field; const fields need no instance of the class.
 */
using System.ComponentModel;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 系统中所有特别操作的描述
    /// </summary>
    public sealed class InvTransferDorvoviaOperationDesc
    {
        [Description("删除借出明细")]
        public const string CancelAllocateAndDelete = "CancelAllocateAndDelete";

        [Description("借出确认")]
        public const string BorrowConfirm = "BorrowConfirm";

        [Description("归还确认")]
        public const string ReturnConfirm = "ReturnConfirm";

        [Description("质检确认")]
        public const string QcConfirm = "QcConfirm";

        [Description("取消分配明细拣货")]
        public const string OrderCancelAllocationOrCancelPickup = "OrderCancelAllocationOrCancelPickup";

        [Description("拆分拣货明细")]
        public const string SplitPickDetail = "SplitPickDetail";

        /// <summary>
        /// Like every other constant here, the value equals the identifier, so stored strings
        /// compare directly against these names.
        /// </summary>
        [Description("借出")]
        public const string Borrow = "Borrow";

    }
}
