/*
 * Passes one data list to a set of data processors: Add stores each in a HashSet, dropping ones
 * already held, and Exceute hands the same list to each, in no set order.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{
    public class CompositeDataProcessor<T> : IDataProcessor<T>
    {
        private HashSet<IDataProcessor<T>> dataProcessors;

        public CompositeDataProcessor()
        {
            dataProcessors = new HashSet<IDataProcessor<T>>();
        }

        public void Add(IDataProcessor<T> dataProcessor)
        {
            dataProcessors.Add(dataProcessor);
        }

        public void Exceute(List<T> data)
        {
            foreach (var i in dataProcessors)
            {
                i.Exceute(data);
            }

        }
    }
}
