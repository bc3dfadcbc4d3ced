/*
 * Always reports no last passage, so round-robin passage ordering starts at passage 1.
 */
namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    using Quantum.Framework;

    internal class PutawayPassageNone: PutawayPassageBase
    {
        public PutawayPassageNone(IWmsWorkContext unity)
            : base(unity)
        {
        }

        public override decimal? GetLastPassage()
        {
            return null;
        }
    }
}
