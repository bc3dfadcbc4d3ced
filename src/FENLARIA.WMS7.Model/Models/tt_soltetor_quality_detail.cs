namespace FENLARIA.WMS7.Model.Models
{
    public class tt_soltetor_quality_detail
    {
    }
}
