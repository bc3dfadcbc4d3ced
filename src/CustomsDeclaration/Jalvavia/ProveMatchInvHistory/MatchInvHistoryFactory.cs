/*
 * Turns a comma-separated list of prove types into matching processes, one per non-empty entry, in
 * list order. Entries are trimmed, so "Receivable, Payable" yields a receivable process followed
 * by a payable one.
 */
using Quantum.Framework;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Jalvavia.ProveMatchInvHistory
{
    public partial class MatchInvHistoryFactory
    {
        private IWmsWorkContext _unity;

        public MatchInvHistoryFactory(IWmsWorkContext unity)
        {
            _unity = unity;
        }

        public List<IMatchInvHistory> Build(string proveType)
        {
            return proveType.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(x => CreateMatchProcess(x)).ToList();
        }

        private IMatchInvHistory CreateMatchProcess(string proveType)
        {
            switch (proveType.Trim())
            {
                case "Receivable":
                    return new ReceivableMatchInvHistoryProcess(_unity);
                case "Payable":
                    return new PayableMatchInvHistoryProcess(_unity);
                default:
                    // Any other name throws, which fails the whole Build call.
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"不支持的核销类型:{proveType}");
            }
        }
    }
}
