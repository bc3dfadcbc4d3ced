// Stand-in for the maker's framework (Quantum.FrameWorkCore.FastCode.Model), which can't be had: table names
// of the schema, as constants (read with nameof / as the table name).
namespace Quantum.FrameWorkCore.FastCode.Model
{
    public static class EvtatroDBSchemas
    {
        public const string inv_transfer_pick_detail = nameof(inv_transfer_pick_detail);
    }
}
