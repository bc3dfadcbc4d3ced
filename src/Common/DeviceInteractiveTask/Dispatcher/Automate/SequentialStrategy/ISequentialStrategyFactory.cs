/*
 * MatchStrategies returns a list of ISequentialStrategy instances for one decimal passage value.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate.SequentialStrategy
{
    public interface ISequentialStrategyFactory
    {
        List<ISequentialStrategy> MatchStrategies(decimal passage);
    }
}
