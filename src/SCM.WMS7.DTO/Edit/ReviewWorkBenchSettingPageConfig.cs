/*
 * Holds PICK_FILED, a list of strings that stays null until it is assigned.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ReviewWorkBenchSettingPageConfig
    {
        public List<string> PICK_FILED { get; set; }
    }
}
