/*
 * String constants whose values equal their own names; being const, they are compiled into calling
 * code as literals.
 */
namespace SCM.WMS7.DTO.Other.ClientPrint
{
    public static class IotConst
    {
        public const string ReceiptSub = "ReceiptSub";
        public const string SYS10018 = "SYS10018";
        public const string SYS10030 = "SYS10030";
        public const string ReceiptAdd = "ReceiptAdd";
        public const string SYS10011 = "SYS10011";
    }
}
