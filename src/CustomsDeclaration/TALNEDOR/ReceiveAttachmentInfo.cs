/*
 * Records uploaded files as inbound attachments of a receipt through the configuration service
 * client. Init takes the files and the receipt lines. CreateAttachmentInfo builds one attachment
 * record per file and sends all of them in a single CreateAttachmentInfos call. Every record
 * carries the receipt id, external receipt id and owner of the first line, so the line list must
 * not be empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.Configration.DTO.Add;
using SCM.Configration.DTO.Edit;
using SCM.WMS7.DTO.CustomsDeclaration.TALNEDOR;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.CustomsDeclaration.TALNEDOR
{
    public class ReceiveAttachmentInfo
    {
        private decimal rejectedQty;
        private CrudRepositoryBase repo;
        private List<FilesDTO> files;
        private List<receipt_detail> details;
        Quantum.Framework.IWmsWorkContext unity;

        public ReceiveAttachmentInfo(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }
        public void Init(List<FilesDTO> files, List<receipt_detail> details)
        {
            this.files = files;
            this.details = details;
        }

        public void CreateAttachmentInfo()
        {
            SCMConfigrationClinet.GetInstance().CreateAttachmentInfos(GenerateFilePathAttacmentInfo());
        }

        private List<AttachmentInfoEditDTO> GenerateFilePathAttacmentInfo()
        {

            var list = new List<AttachmentInfoEditDTO>();
            // Each file yields one record, in the order the files were given.
            foreach (var file in files)
            {
                var attachmentInfo = FillData(file);
                list.Add(attachmentInfo);
            }
            return list;
        }


        private AttachmentInfoEditDTO FillData(FilesDTO file)
        {
            // First throws on an empty line list, and every file gets the same order fields. The
            // name falls back to the file name in the path when FileName is empty, and the format
            // keeps the dot: a File of x/scan.pdf with no FileName gives name scan.pdf and format
            // .pdf.
            return new AttachmentInfoEditDTO
            {
                FROM_SYS = "WMS",
                MODULE_NAME = "InBound",
                STATUS = "20",
                BUS_ORDER_ID = details.First().RECEIPT_ID,
                EXTERNAL_ORDER_ID = details.First().EXTERNAL_RECEIPT_ID,
                WH_ID = CommonMethod.GetWhGid(unity),
                OWNER_ID = details.First().OWNER_ID,
                ATTACHMENT_TYPE = file.FileType,
                ATTACHMENT_NAME = string.IsNullOrEmpty(file.FileName) == true ? Path.GetFileName(file.File) : file.FileName,
                ATTACHMENT_FORMAT = Path.GetExtension(file.File),
                FILE_PATH = file.File
            };

        }

    }
}
