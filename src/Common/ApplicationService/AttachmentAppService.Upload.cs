/*
 * Uploads files for a module through the resolved UploadProcessor, passing along the UDF setting
 * held on this service instance.
 */
using Microsoft.AspNetCore.Http;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Attachment;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.Configration.Service.Common.Attachment;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class AttachmentAppService : AppServiceBase
    {
        public AttachmentAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
               : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Set by Setudf and read on each Upload; it is null until Setudf is called, and then null
        /// is what the processor receives.
        /// </summary>
        private UDFSettingDTO uDFSettingDTO;
 
        public void Setudf(UDFSettingDTO uDFSettingDTO)
        {
            this.uDFSettingDTO = uDFSettingDTO;
        }

        /// <summary>
        /// 文件上传
        /// </summary>
        public void Upload(IEnumerable<IFormFile> files, ModuleInfo moduleInfo)
        {
            // No lock or commit call surrounds the upload; the processor is set up and executed
            // directly.
            var bll = Unity.Resolve<UploadProcessor>();
            bll.Init(files, moduleInfo,uDFSettingDTO);
            bll.Execute();
        }
    }
}
