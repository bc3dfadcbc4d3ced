using Microsoft.EntityFrameworkCore.Internal;
using Quantum.Framework;
using Quantum.Framework.Core.BaseClass.Context;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.WebHelper.CustomException.UserFriendly;
using SCM.Configration.Contract.IService;
using SCM.Configration.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Customization.Solnoren;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Customization;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
    }
}
