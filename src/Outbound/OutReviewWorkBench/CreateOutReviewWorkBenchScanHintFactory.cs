/*
 * Declares a public class in the outbound review workbench namespace that has no members.
 */
namespace SCM.WMS7.Service.Outbound.OutReviewWorkBench
{
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.Log;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;

    public class CreateOutReviewWorkBenchScanHintFactory
    {
       
    }
}
