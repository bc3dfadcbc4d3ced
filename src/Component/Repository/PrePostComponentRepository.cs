/*
 * Persists pre/post-processing components and exchanges them as JSON text shaped like
 * PrePostComponentContent, which wraps one pre_post_component. Create parses that JSON and inserts
 * through the unit of work, while GetContent and Delete work by id through the CRUD repository.
 * GetContent emits the same wrapper shape that Create reads, so its output can be fed back in.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Component.Repository
{
    /// <summary>
    /// 预、后处理组件的访问仓储
    /// </summary>
    public class PrePostComponentRepository : IComponentRepository
    {
        private CrudRepositoryBase repo;

        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        private BaseService baseService;

        public PrePostComponentRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork, BaseService baseService)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.baseService = baseService;
        }

        /// <summary>
        /// 创建组件信息
        /// </summary>
        /// <param name="componentContent">组件内容</param>
        /// <returns>组件id</returns>
        public string Create(string componentContent)
        {
            // The JSON must contain a Component object; if it is missing or the text is "null",
            // the next line fails with a NullReferenceException.
            PrePostComponentContent content = JsonConvert.DeserializeObject<PrePostComponentContent>(componentContent);

            // A new GUID always replaces any COMPONENT_ID sent in the JSON. It is set before
            // auto-fill and insert, so the returned id matches the stored row.
            content.Component.COMPONENT_ID = CommonMethod.GenerateGUID();
            baseService.AutoFillModelData(content.Component);
            unitOfWork.Insert<pre_post_component>(content.Component, null);
            return content.Component.COMPONENT_ID;
        }

        /// <summary>
        /// 删除组件
        /// </summary>
        /// <param name="componentId">组件id</param>
        public void Delete(string componentId)
        {
            repo.Delete<pre_post_component>(componentId);
        }

        /// <summary>
        /// 获取组件的内容
        /// </summary>
        /// <param name="componentId">组件id</param>
        /// <returns>组件的内容</returns>
        public string GetContent(string componentId)
        {
            PrePostComponentContent content = new PrePostComponentContent();

            // The lookup result is wrapped as-is, so an unknown id is serialized as whatever
            // GetByID returns.
            content.Component = repo.GetByID<pre_post_component>(componentId);

            return JsonConvert.SerializeObject(content);
        }
    }

    /// <summary>
    /// 组件的信息
    /// </summary>
    public class PrePostComponentContent
    {
        /// <summary>
        /// 组件信息
        /// </summary>
        public pre_post_component Component { get; set; }
    }
}
