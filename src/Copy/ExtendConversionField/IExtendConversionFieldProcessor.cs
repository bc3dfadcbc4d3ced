/*
 * Declares per-module processors that a factory returns. Each one is initialised with orgId and
 * newId and returns extra field values keyed by name.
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
