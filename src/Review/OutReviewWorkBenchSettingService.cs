/*
 * Loads and saves each user's outbound review workbench page settings, stored as one
 * review_work_bench_setting row per user ID with the page configuration held as JSON text in
 * PAGE_CONFIG. Reading maps the row to a DTO and parses that JSON. Saving validates the DTO, fills
 * common model fields, then either inserts a new row or updates the existing one before a single
 * commit.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Review
{
    public class OutReviewWorkBenchSettingService
    {
        private UnitOfWork<scmwmsContext> _unitOfWork;
        private CrudRepositoryBase _repo;
        BaseService baseService;

        public OutReviewWorkBenchSettingService(UnitOfWork<scmwmsContext> unitOfWork, BaseService baseService, CrudRepositoryBase repo)
        {
            _unitOfWork = unitOfWork;
            this.baseService = baseService;
            _repo = repo;
        }

        /// <summary>
        /// 获取出库复核工作台页面设置
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public ReviewWorkBenchSettingDTO GetReviewPageSetting(string userId)
        {
            // The user ID is used as the row's key. When no row exists, the user has not saved
            // settings yet, and null is returned.
            var review_work_bench_setting = _repo.GetByID<review_work_bench_setting>(userId);
            if (review_work_bench_setting == null)
            {
                return null;
            }

            var dto = WmsAutoMapper.Mapper.Map<review_work_bench_setting, ReviewWorkBenchSettingDTO>(review_work_bench_setting, new ReviewWorkBenchSettingDTO());
            // The configuration is parsed separately because the row stores it as text, while the
            // DTO carries it as a ReviewWorkBenchSettingPageConfig object.
            dto.SettingPageConfig = JsonConvert.DeserializeObject<ReviewWorkBenchSettingPageConfig>(review_work_bench_setting.PAGE_CONFIG);

            return dto;
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="edit"></param>
        public void SaveReviewPageSetting(ReviewWorkBenchSettingDTO edit)
        {
            if (edit == null)
            {
                throw new BusinessException("异常：保存数据不存在");
            }

            // Both a user ID and a configuration are required, since the ID selects the row and
            // the configuration becomes PAGE_CONFIG.
            if (string.IsNullOrEmpty(edit.USER_ID) || edit.SettingPageConfig == null)
            {
                throw new BusinessException("异常：用户ID或页面配置项不能为空");
            }

            var exist = _repo.GetByID<review_work_bench_setting>(edit.USER_ID);

            // This runs before either branch, so the fields it fills are carried into the model by
            // the mapping in CreateReviewPageSetting or EditReviewPageSetting.
            baseService.AutoFillModelData(edit);

            // The choice between insert and update depends on whether a row already exists for the
            // user, so saving twice for one user updates the same row.
            if (exist == null)
            {
                CreateReviewPageSetting(edit);
            }
            else
            {
                EditReviewPageSetting(edit, exist);
            }

            // One commit at the end covers both the insert and the update paths.
            _unitOfWork.Commit(true);
        }

        private void EditReviewPageSetting(ReviewWorkBenchSettingDTO edit, review_work_bench_setting model)
        {
            WmsAutoMapper.Mapper.Map(edit, model);
            // PAGE_CONFIG is set after the mapping, so the JSON built from SettingPageConfig is
            // what gets stored, whatever the mapping wrote there.
            model.PAGE_CONFIG = JsonConvert.JsonSerializer(edit.SettingPageConfig, false);
            _repo.Update(model);
        }

        private void CreateReviewPageSetting(ReviewWorkBenchSettingDTO edit)
        {
            var model = WmsAutoMapper.Mapper.Map(edit, new review_work_bench_setting());
            // As in the edit path, the configuration object is turned into JSON text after
            // mapping, before the row is inserted.
            model.PAGE_CONFIG = JsonConvert.JsonSerializer(edit.SettingPageConfig, false);
            _repo.Insert(model);
        }
    }
}
