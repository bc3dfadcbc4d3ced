/*
 * Carries one LOT string, which stays null until set.
 */
namespace SCM.WMS7.DTO.Out
{
    public class REPLOTATTRIBUTE
    {
        public string LOT { get; set; }
    }
}
