/*
 * Adds a second, print-specific request to a carrier API proxy. Print registers the subclass's
 * ResponseData as a lazily read RESPONSE replacement, builds a fresh argument set and posts it
 * with a body the subclass supplies. BuildPrintArgs fixes the order: copy connection and common
 * settings, stamp a new timestamp, run the prepare hook, build the print data, run the convert
 * hook, then sign.
 */
using Quantum.Framework;
using System.Collections.Generic;
using System;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encode;
using SCM.WMS7.Service.ThreeCarrierInterface.Sign.Encrypt;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public abstract class ThreeCarrierInterfaceAPIPrintProxy : ThreeCarrierInterfaceAPIProxy
    {
        protected ThreeCarrierInterfaceAPIProxy.Args printArgs;
        public abstract object ResponseData { get; }
        protected ThreeCarrierInterfaceAPIPrintProxy(IWmsWorkContext unity) : base(unity)
        {
        }
        public override void Print()
        {
            // Lazy defers reading ResponseData until the replacement is used.
            AddReplaceObjs("RESPONSE", new Lazy<object>(() => ResponseData));
            BuildPrintArgs();
            // The result of the print call is not kept here.
            GetWebResponse(printArgs, BuilderPrintBodyParam(printArgs), "");
            return;
        }

        protected Args PrintArgs => printArgs;

        protected abstract string GetOriginalPrintSignStr(Args args);

        protected abstract Dictionary<string, string> BuilderPrintBodyParam(Args args);

        protected void BuildPrintArgs()
        {
            printArgs = new ThreeCarrierInterfaceAPIProxy.Args();
            printArgs.HttpInfo = this.args.HttpInfo;
            printArgs.Common = this.args.Common;
            printArgs.TS = GenerateTS();
            PrepareOtherPrintInfo(printArgs);
            printArgs.Data = BuildData(CarrierInterface.CARRIER_INTERFACE_PRINT_REQ);
            ConvertOtherPrintInfo(printArgs);
            // Signing comes last because MakePrintSign reads the printArgs field, so every value
            // it signs must already be set.
            printArgs.Sign = MakePrintSign();
        }
    

        protected virtual void PrepareOtherPrintInfo(Args args)
        {
        }

        protected virtual void ConvertOtherPrintInfo(Args args)
        {
        }

        protected virtual string MakePrintSign()
        {
            string origin = GetOriginalPrintSignStr(printArgs);
            IEncrypt encrypt = SignBuilder.CreateEncrypt(this.EncryptType);
            IEncode encode = SignBuilder.CreateEncode(this.EncodeType);
            this.InitSign(encrypt, encode);
            return encode.Encode(encrypt.Encrypt(origin));
        }
    }
}
