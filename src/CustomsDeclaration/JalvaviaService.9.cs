using System.Xml.Serialization;
using SCM.Contract.WMS7;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Base;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.Cloud;
using Nest;
using Dapper;
using System.Data.Common;
using SCM.Contract.ConvertValue;
using Quantum.FrameWorkCore.Util;
using SCM.WMS7.DTO.Api;
using AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.Applications;
using SCM.Contract.Log;
using SCM.WMS7.Service.IService;
using SCM.Contract.WMS7.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Declares no members of its own, so every member of IJalvaviaService must be satisfied by
    /// BaseService or by default interface implementations.
    /// </summary>
    public partial class JalvaviaService : BaseService, IJalvaviaService
    {
    }
}
