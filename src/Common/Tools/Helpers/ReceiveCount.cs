/*
 * Holds a single integer count named RECEIVE, which is zero until it is set.
 */
namespace SCM.WMS7.Service.Common.Tools.Helpers
{
    public class ReceiveCount
    {
        public int RECEIVE { get; set; }
    }
}
