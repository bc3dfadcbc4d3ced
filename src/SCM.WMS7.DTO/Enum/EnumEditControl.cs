/*
 * Twenty-one edit modes numbered 0 to 20 by position: Add is 0, Delete is 2 and 创建 is 20; ToString
 * yields the names as written, non-Latin ones included.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum EnumEditControl
    {
        Add,
        Update,
        Delete,
        AlterRow,
        AdvanceUpdate,
        OtherFields,
        NotEditQty,
        Module_ReceiptDetail_Insert,
        Module_ReceiptDetail_Modify,
        ReceiptEditAndNoEditWhenZero,
        EditAndNoEditWhenZero,
        ReceiptDetailAdd,
        OrderQty,
        CancelQty,
        EditType_SaveOrder,
        EditShippingorderDetail,
        OrderDetailNew,
        OrderDetailUpdate,
        Detail,
        明細保存,
        创建,
    }
}
