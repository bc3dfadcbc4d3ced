using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Interfaces.INumGeneretor;
using Quantum.NumGeneretor;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common.Cache;
using System.Runtime.Loader;

namespace SCM.WMS7.Service.DataProcessing.ProcessingNextNumberGen
{
    public class SysSettingProcessingNextNumberGenFactory : IProcessingNextNumberGenFactory
    {
        /// <summary>
        /// Shape for deserializing the number generator setting, a list of generator entries.
        /// </summary>
        private class GenerateNextNumberSetting
        {
            public System.Collections.Generic.List<GenerateNextNumberDLLSetting> DLLSettings { get; set; }
        }
        private class GenerateNextNumberDLLSetting
        {
            public string Name { get; set; }
            /// <summary>
            /// Full type name, which presumably identifies the class to load for this entry.
            /// </summary>
            public string ClassFullName { get; set; }
        }

        private IWmsWorkContext iocContainer;
        private CacheSysSetting sysSetting;
        
        /// <summary>
        /// Both dependencies are kept; no generator is created in the constructor.
        /// </summary>
        public SysSettingProcessingNextNumberGenFactory(IWmsWorkContext iocContainer, CacheSysSetting sysSetting)
        {
            this.iocContainer = iocContainer;
            this.sysSetting = sysSetting;
        }

        /// <summary>
        /// Would load the generator named keyName from the system setting that lists the generator classes
        /// (GenerateNextNumberSetting); which setting holds that list is shown nowhere, and nothing in the tree calls it.
        /// </summary>
        public IProcessingNextNumberGen Create(string keyName)
        {
            throw new System.NotSupportedException("SysSettingProcessingNextNumberGenFactory.Create is not in this tree.");
        }
    }
}
