/*
 * Processor whose Execute does nothing; it only passes the allocation info and share data to
 * BaseProcessor.
 */
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Reflection.Metadata.Ecma335;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor
{
    public class StartProcessor : BaseProcessor
    {
        public StartProcessor(AllocateInfo allocateInfo, AllocateShareData shareData) : base(allocateInfo, shareData)
        {
        }

        public override void Execute()
        {

        }
    }
}
