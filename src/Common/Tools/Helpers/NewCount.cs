/*
 * Holds a single integer count named NEW, which is zero until it is set.
 */
namespace SCM.WMS7.Service.Common.Tools.Helpers
{
    public class NewCount
    {
        public int NEW { get; set; }
    }
}
