namespace SCM.WMS7.DTO
{
    public enum LockformerType
    {
        Shipping,
    }
}
