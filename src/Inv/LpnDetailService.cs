/*
 * Creates, edits, deletes and looks up lpn_detail rows keyed by a GUID. The service keeps state
 * between calls: Init stores the GUID in id and loads the matching row into lpnDetail. Create,
 * Edit and Delete each call Init before CheckAleadyExist or CheckExist, and those checks only read
 * the stored row. The last loaded or created row stays reachable through LpnDetail. Changes are
 * handed to the repository's Insert, Update and Delete; this class never calls a commit.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Inv
{
    public class LpnDetailService : ILpnDetailService
    {
        IWmsWorkContext unity;

        CrudRepositoryBase repo;

        Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWork;
        
        BaseService baseService;
        
        /// <summary>
        /// Created on first use; it is used only to fill common model fields during Create.
        /// </summary>
        private BaseService BaseService => baseService ??= new BaseService();

        lpn_detail lpnDetail;

        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO user;
        

        private string id;

        public LpnDetailService(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            user = UserContext.GetLoginUser();
            
            this.repo = repo;
            this.unity = unity;
        }

        public lpn_detail LpnDetail { get => lpnDetail; }

        public List<lpn_detail> Search(SearchParameters searchParameters)
        {
            // Returns the page chosen by the search parameters as a list.
            var z = repo.GetByPage<lpn_detail>(searchParameters);
            return z.ToList();
        }

        public lpn_detail Get(string id)
        {
            return repo.GetByID<lpn_detail>(id);
        }

        private void SetDefault(DTO.Edit.LpnDetailEditDTO order)
        {
            // Only a missing STATUS gets the default 10; a supplied value is kept.
            if (!order.STATUS.HasValue)
            order.STATUS = 10;
        }

        /// <summary>
        /// 初始化检查
        /// </summary>
        /// <param name="guid"></param>
        public void Init(string guid)
        {
            id = guid;
            this.lpnDetail = Get(guid);
        }

        public DTO.Edit.LpnDetailEditDTO GenerateOrderId(DTO.Edit.LpnDetailEditDTO order)
        {
            // Always replaces any incoming GUID with a fresh one, so a caller cannot choose the
            // new row's id.
            order.GUID = CommonMethod.GenerateGUID();
            return order;
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="LpnDetailDto"></param>
        public string Create(DTO.Edit.LpnDetailEditDTO LpnDetailDto)
        {
            CheckReqired(LpnDetailDto);
            LpnDetailDto = GenerateOrderId(LpnDetailDto);

            // Loads any row that already holds the new GUID, so CheckAleadyExist can refuse a
            // clash.
            Init(LpnDetailDto.GUID);

            //检查ID是否已存在
            CheckAleadyExist();

            //设置默认()
            SetDefault(LpnDetailDto);

            // Replaces the field with a new entity built from the DTO, so LpnDetail afterwards
            // returns the inserted row.
            lpnDetail = WmsAutoMapper.Mapper.Map<DTO.Edit.LpnDetailEditDTO, lpn_detail>(LpnDetailDto);

            CommonMethod.ConvertNULL(lpnDetail, true);
            BaseService.AutoFillModelData(lpnDetail);
            repo.Insert(lpnDetail);

            return LpnDetailDto.GUID;
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="LpnDetailDto"></param>
        public void Edit(DTO.Edit.LpnDetailEditDTO LpnDetailDto)
        {
            CheckReqired(LpnDetailDto);
            // Edit keeps the caller's GUID, must find an existing row, and maps the DTO onto that
            // row in place.
            Init(LpnDetailDto.GUID);

            //检查ID是否已不存在
            CheckExist();

            SetDefault(LpnDetailDto);
            WmsAutoMapper.Mapper.Map(LpnDetailDto, lpnDetail);

            // Unlike Create, the edit path does not call AutoFillModelData.
            CommonMethod.ConvertNULL(lpnDetail, true);
            repo.Update(lpnDetail);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="guid"></param>
        public void Delete(string guid)
        {
            // Loads the row by GUID and throws if nothing is found, before removing it.
            Init(guid);

            //检查ID是否已不存在
            CheckExist();
            repo.Delete(lpnDetail);
        }

        #region 检查

        /// <summary>
        /// 必须字段
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private void CheckReqired(DTO.Edit.LpnDetailEditDTO order)
        {
            // LPN_ID is checked before CASE_ID, so only the first missing field is reported.
            if (string.IsNullOrEmpty(order.LPN_ID))
            {
                throw new BusinessException(string.Format("{0}不能为空".R(), "LPN_ID".R()));
            }
            if (string.IsNullOrEmpty(order.CASE_ID))
            {
                throw new BusinessException(string.Format("{0}不能为空".R(), "CASE_ID".R()));
            }
        }

        /// <summary>
        /// 检查ID是否已存在
        /// </summary>
        /// <returns></returns>
        private void CheckAleadyExist()
        {
            // Reads the row loaded by the latest Init, so Init must run first or the check sees
            // stale state.
            if (lpnDetail != null)
            {
                throw new BusinessException(string.Format("{0}[{1}]已存在".R(), "GUID".R(), id));
            }
        }

        /// <summary>
        /// 检查ID是否存在
        /// </summary>		
        /// <returns></returns>
        private void CheckExist()
        {
            if (lpnDetail == null)
            {
                throw new BusinessException(string.Format("{0}[{1}]不存在或已删除".R(), "GUID".R(), id));
            }
        }
        #endregion

    }
}
