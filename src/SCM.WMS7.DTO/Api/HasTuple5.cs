namespace SCM.WMS7.DTO.Api
{
    public class HasTuple5<T1, T2, T3, T4, T5>
    {
        public string Tuple { get; set; }
    }
}
