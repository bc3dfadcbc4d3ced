// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch.Language), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx.DynamicSearch.Language
{
    /// <summary>
    /// Which empty fields a value conversion fills with their type's default (flags):
    /// Decimal fills null decimal fields with 0.
    /// </summary>
    public static class FieldDefaultValue
    {
        public const int Decimal = 1;
    }
}
