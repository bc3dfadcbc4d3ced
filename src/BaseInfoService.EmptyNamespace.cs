using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Utility.Core;
using Quantum.FrameWorkCore.Utility.NetCore;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using Dapper;

namespace SCM.WMS7.Service
{
}
