/*
 * Creates, edits, deletes and changes the status of passage records. The service keeps the current
 * passage in passageModel, which Init loads. Create and Edit validate the DTO and call Init with
 * its PASSAGE_ID. They then require the row to be absent or present before mapping the DTO and
 * stamping the audit columns. Create and Edit only queue the insert or update, while
 * ModifyPassageStatus commits and works on whatever passage an earlier Init left in place.
 */
using Quantum.Framework;
using static SCM.WMS7.DTO.AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.LocationManage
{
    /// <summary>
    /// 巷道
    /// </summary>
    public class PassageService : IPassageService
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        BaseService baseService;
        UnitOfWorkWrap<scmwmsContext> unitOfWork;

        /// <summary>The work context, its repository and unit of work from the container, and the service that stamps the audit columns.</summary>
        public PassageService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            // BaseService is created here rather than injected; only its AutoFillModelData is
            // used.
            this.baseService = new BaseService();
        }

        /// <summary>
        /// Set only by Init(decimal) and read only in error messages, so after Init(passage) the
        /// messages still show the earlier id.
        /// </summary>
        private decimal passageId;
        private passage passageModel;

        /// <summary>
        /// 初始化巷道Id
        /// </summary>
        /// <param name="passageId"></param>
        public void Init(decimal passageId)
        {
            this.passageId = passageId;
            // A missing row leaves passageModel null, which is how CheckAlreadyExist and
            // CheckExist tell whether the passage exists.
            Init(Get(passageId));
        }

        /// <summary>
        /// 初始化巷道实体
        /// </summary>
        /// <param name="passage"></param>
        public void Init(passage passage)
        {
            passageModel = passage;
        }

        /// <summary>
        /// 根据巷道Id查询巷道实体
        /// </summary>
        /// <param name="passageId"></param>
        /// <returns></returns>
        public passage Get(decimal passageId)
        {
            return repo.GetByID<passage>(passageId);
        }

        /// <summary>
        /// 根据查询条件查询巷道实体列表
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public List<passage> Search(SearchParameters param)
        {
            return repo.GetByPage<passage>(param).ToList();
        }

        /// <summary>
        /// 创建巷道
        /// </summary>
        /// <param name="editDto"></param>
        public void Create(PassageEditDTO editDto)
        {
            CheckReqired(editDto);
            Init(editDto.PASSAGE_ID.Value);

            // Throws when Init found a row with this id, so Create does not overwrite an existing
            // passage.
            CheckAlreadyExist();

            // The loaded model is null at this point, so a new entity is built from the DTO
            // instead of mapping onto an existing one.
            passageModel = WmsAutoMapper.Mapper.Map<PassageEditDTO, passage>(editDto);
            baseService.AutoFillModelData(passageModel);
            unitOfWork.Insert(passageModel);
        }

        /// <summary>
        /// 修改巷道
        /// </summary>
        /// <param name="editDto"></param>
        public void Edit(PassageEditDTO editDto)
        {
            CheckReqired(editDto);
            Init(editDto.PASSAGE_ID.Value);

            CheckExist();

            // Mapping into the loaded entity keeps any stored fields that the DTO does not map.
            WmsAutoMapper.Mapper.Map<PassageEditDTO, passage>(editDto, passageModel);
            baseService.AutoFillModelData(passageModel);
            repo.Update(passageModel);
        }

        /// <summary>
        /// 删除巷道
        /// </summary>
        /// <param name="passageId"></param>
        public void Delete(decimal passageId)
        {
            // Deletes by id directly, without Init, CheckExist or a commit.
            repo.Delete<passage>(passageId);
        }

        private void CheckReqired(PassageEditDTO editDto)
        {
            // Zero and negative ids are rejected as well as missing ones; whitespace-only names
            // and statuses pass, since only null and empty are checked.
            if (!editDto.PASSAGE_ID.HasValue || editDto.PASSAGE_ID <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}必须大于0"), C.R("PASSAGE_ID")));
            }
            if (string.IsNullOrEmpty(editDto.PASSAGE_NAME))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("PASSAGE_NAME")));
            }
            if (string.IsNullOrEmpty(editDto.STATUS))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("STATUS")));
            }
        }

        /// <summary>
        /// 检查巷道是否存在
        /// </summary>
        private void CheckAlreadyExist()
        {
            if (passageModel != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("PASSAGE_ID"), passageId));
            }
        }

        /// <summary>
        /// 检查巷道是否存在
        /// </summary>
        private void CheckExist()
        {
            if (passageModel == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("PASSAGE_ID"), passageId));
            }
        }

        /// <summary>
        /// 检查巷道状态是否正确
        /// </summary>
        /// <param name="status"></param>
        private void CheckStatus(string status)
        {
            var statusManager = new SysCodeSetting(SysCodeSetting.LOCATION_STATUS, unity);
            var sysCodeDetail = statusManager.GetDetail(status);
            // The code must match exactly; a detail returned with a different SYS_CODE still
            // fails.
            if (sysCodeDetail == null || sysCodeDetail.SYS_CODE != status)
            {
                throw new BusinessException(("状态参数[" + status + "]错误").R());
            }
        }

        /// <summary>
        /// 改变巷道状态
        /// </summary>
        /// <param name="dto"></param>
        public void ModifyPassageStatus(PassageStatusDTO dto)
        {
            // Checks the passage loaded by the last Init; if no Init ran on this instance,
            // passageModel is null and this throws.
            CheckExist();
            CheckStatus(dto.STATUS);

            // Extend applies the DTO onto the loaded model before the audit fill and the update.
            passageModel.Extend(dto);
            baseService.AutoFillModelData(passageModel);
            repo.Update(passageModel);
            // Unlike Create and Edit, this method commits its own change.
            unitOfWork.Commit();
        }
    }
}
