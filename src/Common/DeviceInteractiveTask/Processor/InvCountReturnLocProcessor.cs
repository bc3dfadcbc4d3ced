/*
 * Runs the inherited gray-box LPN move and check unchanged, adding no behavior of its own.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
		public class InvCountReturnLocProcessor : GrayBoxLpnMoveProcessor
		{
				public InvCountReturnLocProcessor(IWmsWorkContext unity) : base(unity)
				{}
    }
}
