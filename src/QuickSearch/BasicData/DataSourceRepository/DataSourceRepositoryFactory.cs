/*
 * Keeps the work context passed to its constructor in a private field; the class declares no
 * methods or properties that read it.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.Enum;
using SCM.WMS7.DTO.Api.QuickSearch;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.QuickSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.QuickSearch.BasicData.DataSourceRepository
{
    public class DataSourceRepositoryFactory
    {
        /// <summary>
        /// Set once in the constructor and never reassigned inside the class.
        /// </summary>
        private IWmsWorkContext context;

        public DataSourceRepositoryFactory(IWmsWorkContext context)
        {
            this.context = context;
        }
    }
}
