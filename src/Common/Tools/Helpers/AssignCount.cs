/*
 * Holds a single integer count named ASSIGN, which is zero until it is set.
 */
namespace SCM.WMS7.Service.Common.Tools.Helpers
{
    public class AssignCount
    {
        public int ASSIGN { get; set; }
    }
}
