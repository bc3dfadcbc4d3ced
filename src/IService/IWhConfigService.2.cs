using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.IService
{
    public interface IWhConfigService
    {
        /// <summary>
        /// Exposes only Save, and nothing is returned to confirm the write.
        /// </summary>
        void Save(WhConfigEditDTO editDto);
    }
}
