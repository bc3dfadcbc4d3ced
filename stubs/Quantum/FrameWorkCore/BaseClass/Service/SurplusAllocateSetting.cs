// Stand-in for the maker's framework (Quantum.FrameWorkCore.BaseClass.Service), which can't be had: how an
// allocation rule allocates what is left below a whole pack. The stored code is the value as text
// (allocate_rule_detail.SURPLUS_ALLOCATE_SETTING == value.Ordinal().ToString()).
namespace Quantum.FrameWorkCore.BaseClass.Service
{
    public enum SurplusAllocateSetting
    {
        /// <summary>The rest is allocated by piece.</summary>
        SURPLUS_ALLOCATE_PIECE = 1,
        /// <summary>Only whole packs are allocated.</summary>
        IS_ALLOCATE_WHOLE_PACK = 2,
        /// <summary>The rest may come from mixed inventory.</summary>
        MIX_INVENTORY = 3
    }
}
