/*
 * Print registers a lazily read "RESPONSE" object, builds print arguments, fetches a web response
 * with them, and passes the reply string to an overridable hook that is empty here.
 */
using System;
using Quantum.Framework;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public abstract class ThreeCarrierInterfacePrintProxy : ThreeCarrierInterfaceAPIPrintProxy
    {
        protected ThreeCarrierInterfacePrintProxy(IWmsWorkContext unity) : base(unity)
        {
        }

        public override void Print()
        {
            // ResponseData is read only when the "RESPONSE" entry is first used, not now.
            this.AddReplaceObjs("RESPONSE", new Lazy<object>(() =>
            {
                return this.ResponseData;
            }));

            // This must run before the next line, which reads printArgs.
            this.BuildPrintArgs();
            var printResponse = GetPrintWebResponse(this.printArgs, this.BuilderPrintBodyParam(this.printArgs), "");
            this.ProcessPrintResponse(printResponse);

        }

        protected virtual void ProcessPrintResponse(string printResponse)
        {
        }
    }
}
