using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.LocationManage
{
    public interface IZoneProcessService
    {
        /// <summary>
        /// Sets the zone behind ZoneId and Zone. Delete takes no arguments, so the zone it voids is
        /// the one given here.
        /// </summary>
        void Init(string zoneId);
        /// <summary>
        /// 即将处理的区域
        /// </summary>
        public string ZoneId { get; }
        /// <summary>
        /// 即将处理的区域
        /// </summary>
        zone Zone { get; }

        /// <summary>
        /// 创建区域
        /// </summary>
        /// <param name="editDTO"></param>
        void Create(ZoneEditDTO editDTO);

        /// <summary>
        /// 编辑区域
        /// </summary>
        /// <param name="editDTO"></param>
        void Edit(ZoneEditDTO editDTO);

        /// <summary>
        /// 作废区域
        /// </summary>
        void Delete();


    }
}
