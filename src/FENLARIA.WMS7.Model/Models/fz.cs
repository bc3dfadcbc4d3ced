namespace FENLARIA.WMS7.Model.Models
{
    public class fz<T1, T2, T3>
    {
    }
}
