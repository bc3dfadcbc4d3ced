using Autofac;
using AutoMapper;
using Quantum.Caching;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicModelProvider;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.TT;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Hook;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex.InvMove
{
    /// <summary>
    /// 获取拉单
    /// </summary>
    public class GetInventoryProcess : IAssignInv
    {
        private string _moveId;

        private List<decimal> _lineIds;

        private CrudRepositoryBase _repo;

        public GetInventoryProcess( CrudRepositoryBase repo)
        {
            _repo = repo;
        }

        public void Init(string moveId,List<decimal> lineIds)
        {
            _moveId = moveId;
            _lineIds = lineIds;
        }


    }
}
