// Stand-in for the maker's framework (Quantum.FrameWorkCore.BaseClass.Enum), which can't be had: the ids of
// the framework's route templates (passed to IRoadOrderManageService.Init as the road id).
namespace Quantum.FrameWorkCore.BaseClass.Enum
{
    public static class Template
    {
        public const string LU_SHUN = nameof(LU_SHUN);
    }
}
