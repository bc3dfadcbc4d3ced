/*
 * Gets a processor for each module. After Init takes an original id and a new id, the processor
 * yields a name-to-object dictionary.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Copy.ExtendConversionField
{
    public interface IExtendConversionFieldFactory
    {
        IExtendConversionFieldProcessor GetInstance(string module);
    }

    public interface IExtendConversionFieldProcessor
    {
        void Init(string orgId, string newId);
        Dictionary<string, object> GetProcessData();
    }
}
