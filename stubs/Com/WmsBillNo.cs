// Stand-in for an outside library's bill-number kinds (namespace Com), which can't be had: declared from its
// uses in src/ (the kinds of WMS bill whose next number is asked for).
namespace Com
{
    public enum WmsBillNo
    {
        DisassemblyOrder,
        Disassembly,
    }
}
