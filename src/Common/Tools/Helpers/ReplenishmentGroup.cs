/*
 * Carries the three counts NEW, ASSIGN and RECEIVE together, each zero until set.
 */
namespace SCM.WMS7.Service.Common.Tools.Helpers
{
    public class ReplenishmentGroup
    {
        public int NEW { get; set; }
        public int ASSIGN { get; set; }
        public int RECEIVE { get; set; }
    }
}
