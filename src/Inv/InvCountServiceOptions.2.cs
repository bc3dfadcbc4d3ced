/*
 * Holds the switches for inventory count behaviour, including inventory verification.
 */
namespace SCM.WMS7.Service.Inv
{
    public class InvCountServiceOptions {

		public bool IsUsingAllRule { get; set; }

		/// <summary>
		/// 盘点检查库存
		/// </summary>
		public bool IsVerifyInventory { get; set; }

	}
}
