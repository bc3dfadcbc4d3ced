// Stand-in for the maker's framework (Quantum.Framework), which can't be had: the common data of a work
// context (IWmsWorkContext.CommonInterface), read late-bound by callers.
namespace Quantum.Framework
{
    public class WorkContextCommonInterface
    {
        public WorkContextCommonInterface(string whGid)
        {
            WhGid = whGid;
        }

        /// <summary>The warehouse (WH_GID) of the context.</summary>
        public string WhGid { get; }
    }
}
