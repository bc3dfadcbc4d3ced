// Stand-in for another system of the suite (SCM.FrameWorkCore), which can't be had: declared from its uses in src/.
namespace SCM.FrameWorkCore
{
    public static class WebUI
    {
    }
}
