/*
 * Carries two box pack numbers as query input. The property names are upper-case with underscores
 * and pass unchanged through serializers that use property names; both default to null.
 */
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.IOutContract.OMS;
using SCM.OMS.DTO;
using SCM.OutContract.ASN.IService;
using SCM.OutContract.AWV;
using SCM.SearchDTO;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SCM.WMS7.Proxy
{
    namespace ApiDataDTO
    {
        public class ReturnReceiptQueryDTO
        {
            public string MIX_BOX_PACK_NO { get; set; }

            public string BOX_PACK_NO { get; set; }
        }
    }
}
