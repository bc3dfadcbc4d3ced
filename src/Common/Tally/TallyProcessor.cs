/*
 * Runs a tally request through a level picked at run time. Init must store the request first,
 * because each read of TallyLevel dereferences it. That read resolves a fresh ITallyLevel from the
 * work context under the key request.Mode + request.Level and initializes it with the request.
 * Tallying returns that level's result list.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.Service.Common.Tally.Level;
using SCM.WMS7.Service.Common.Tally.Strategy;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Tally
{
    public class TallyProcessor
    {
        private IWmsWorkContext unity;
        private TallyRequestDTO request;

        public TallyProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public ITallyLevel TallyLevel
        {
            get
            {
                ITallyLevel level = unity.Resolve<ITallyLevel>(request.Mode + request.Level);
                level.Init(request);
                return level;
            }
        }

        public void Init(TallyRequestDTO request)
        {
            this.request = request;
        }

        public List<int> Tallying()
        {
            return TallyLevel.Tallying();
        }
    }
}
