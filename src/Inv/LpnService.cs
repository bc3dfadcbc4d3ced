/*
 * Keeps one LPN record, looked up by LPN_ID, as service state and creates it or changes its
 * location and pallet position. Init loads the record into the lpn field, and every update method
 * then works on that cached entity. Init, or a Create overload, which calls it, therefore has to
 * run first; otherwise CheckExist throws. Creation refuses an id that already exists, applies
 * defaults, fills audit data through baseService and queues the entity with unitofWorkWrap.Insert.
 * No method here calls a commit. A location change also empties any pallet position.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Inv
{
   public partial class LpnService : ILpnService
   {
        protected readonly Quantum.Framework.IWmsWorkContext unity;

        /// <summary>The repository, unit of work and audit filler the members use, from the work context (nobody wrote a constructor).</summary>
        public LpnService(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            baseService = unity.Resolve<BaseService>();
        }

        protected readonly CrudRepositoryBase repo;
        /// <summary>
        /// Id passed to the last Init call; it is used only in the not-found and already-exists
        /// messages.
        /// </summary>
        private string lpnId;
        /// <summary>
        /// Entity loaded by Init or built by Create. Null means there is no record with lpnId,
        /// which is what CheckExist and CheckAleadyExist test.
        /// </summary>
        private lpn lpn;
        public  lpn Lpn
        {
            get { return lpn; }
        }

        protected readonly UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;
        protected BaseService baseService;
        public void Create(string lpnId)
        {
            Create(lpnId,null);
        }
        /// <summary>
        /// customizedFunc runs after SetDefault, so it can override IS_ACTIVE, STATUS and
        /// LPN_TYPE_SC. It runs before AutoFillModelData, so audit fields are filled last.
        /// </summary>
        public void Create(string lpnId, Action<lpn> customizedFunc)
        {
            Init(lpnId);
            CheckAleadyExist();
            lpn= new lpn()
            {
                LPN_ID = lpnId
            };
            SetDefault();
            if (customizedFunc != null)
            {
                customizedFunc(lpn);
            }
            baseService.AutoFillModelData(lpn);
            unitofWorkWrap.Insert(lpn);
        }

        /// <summary>
        /// Unlike the parameterless SetDefault, this only fills blank fields on the DTO, so values
        /// given by the caller win. For example, STATUS "HOLD" is kept while an empty IS_ACTIVE
        /// becomes "Y".
        /// </summary>
        private void SetDefault(LpnEditDTO lpn)
        {
            if (string.IsNullOrEmpty(lpn.IS_ACTIVE))
            {
                lpn.IS_ACTIVE = "Y";
            }
            if (string.IsNullOrEmpty(lpn.STATUS))
            {
                lpn.STATUS = "OK";
            }
            if (string.IsNullOrEmpty(lpn.LPN_TYPE_SC))
            {
                lpn.LPN_TYPE_SC = "STD";
            }
        }

        public void Create(LpnEditDTO lpnEditDto)
        {
            Init(lpnEditDto.LPN_ID);
            CheckAleadyExist();
            SetDefault(lpnEditDto);
            // The lpn field is replaced by the mapped copy, which is why defaults are set on the
            // DTO before mapping.
            lpn = WmsAutoMapper.Mapper.Map<LpnEditDTO, lpn>(lpnEditDto);
            lpn.ConvertNULL();
            baseService.AutoFillModelData(lpn);
            unitofWorkWrap.Insert(lpn);
        }
        /// <summary>
        /// Overwrites the three fields unconditionally; it is only called on a freshly built
        /// entity.
        /// </summary>
        void SetDefault()
        {
            lpn.IS_ACTIVE = "Y";
            lpn.STATUS = "OK";
            lpn.LPN_TYPE_SC = "STD";
        }
        public void Init(string lpnId)
        {
            this.lpnId = lpnId;
            // A null result is not an error here; callers decide with CheckExist or
            // CheckAleadyExist.
            this.lpn = Get(lpnId); ;
        }
        public lpn Get(string lpnId)
        {
            return repo.Get<lpn>(n => n.LPN_ID == lpnId);
        }
        /// <summary>
        /// Sets LPN_LOCATION to the enum's ordinal code and, when it changed, clears the pallet
        /// position. The same location returns early and leaves the entity and its audit data
        /// untouched. The change is made on the loaded entity only; no repository update is called.
        /// </summary>
        public void UpdateLocation(SCM.WMS7.DTO.Enum.LpnLocationNew location)
        {
            CheckExist();
            if(lpn.LPN_LOCATION ==location.OrdinalCode())
            {
                return;
            }
            lpn.LPN_LOCATION =location.OrdinalCode();
            baseService.AutoFillModelData(lpn);
            ClearLpnPalletPosition();
        }

        /// <summary>
        /// Same flow as the LpnLocationNew overload, for a ContainerLocation value.
        /// </summary>
        public void UpdateLocation(SCM.WMS7.DTO.Enum.ContainerLocation location)
        {
            CheckExist();
            if (lpn.LPN_LOCATION == location.OrdinalCode())
            {
                return;
            }
            lpn.LPN_LOCATION = location.OrdinalCode();
            baseService.AutoFillModelData(lpn);
            ClearLpnPalletPosition();
        }
        /// <summary>
        /// Example: an LPN at pallet position "P1" that moves location gets PALLET_POSITION ""
        /// through UpdatePalletPosition, which refills audit data a second time. An LPN with no
        /// position is left as is.
        /// </summary>
        void ClearLpnPalletPosition()
        {
            if (!IsNeedClearLpnPalletPosition())
            {
                return;
            }
            UpdatePalletPosition(string.Empty);
        }

        /// <summary>
        /// Clearing is needed only when the LPN still has a pallet position.
        /// </summary>
        bool IsNeedClearLpnPalletPosition()
        {
            return !string.IsNullOrEmpty(lpn.PALLET_POSITION);
        }

        public void UpdatePalletPosition(string palletPosition)
        {
            CheckExist();
            // Equal values skip both the write and the audit refresh. Null and "" are not equal
            // here, so setting "" on a null position still writes.
            if (lpn.PALLET_POSITION == palletPosition)
            {
                return;
            }
            lpn.PALLET_POSITION = palletPosition;
            baseService.AutoFillModelData(lpn);
        }
        private void CheckExist()
        {
            if (lpn == null)
            {
                throw new BusinessException(C.R("LpnService_00001").FormatStr(C.R("LPN_ID"), lpnId));
            }
        }
        private void CheckAleadyExist()
        {
            if (lpn != null)
            {
                throw new BusinessException(C.R("LpnService_00002").FormatStr(C.R("LPN_ID"), lpnId));
            }

        }
        /// <summary>
        /// A null search becomes a default SearchParameters, so the call returns the repository's
        /// default page.
        /// </summary>
        public List<lpn> SearchLpn(SearchParameters search)
        {
            if (search == null)
            {
                search = new SearchParameters();
            }
            return repo.GetByPage<lpn>(search).ToList();

        }
}
}
