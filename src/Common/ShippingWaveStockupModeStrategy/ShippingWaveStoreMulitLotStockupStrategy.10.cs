using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Log.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.ContainerManage;
using SCM.WMS7.Service.LocationManage;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    /// <summary>
	/// 发货波次备货模式
	/// 货位存在多LOT策略备货
	/// 场景适用：适合一个货位存放多个LOT的场景
    /// 优势：适合于发整箱的场景。由于一个货位有多个LOT一起备货，每次下架都是整箱下架，没有零拣的操作，出货效率高。需要输入预期需要整箱下架的数量。
    /// 劣势：不能用于拣零
    /// 备货算法：按该SKU的备货数量，从料位上取满足条件的LOT生成备货单。如果料位没有任何一个LOT可以完全满足备货数量的话，那么会从料位中取中一个数量最大的LOT生成备货单。
	/// 
	/// 例子：SKU的【预期备货数量】是5的倍数。
    /// 直接扣减以下条件完全能够备齐的整箱库存
    /// 数量 = 5，非最近有效期
	/// 数量 < 5 && 数量 > 0，非最近有效期，不从补货区补相同SKU，不从补货货位补相同物料
	/// 数量 = 5 * N，最近有效期
	/// 
    /// 如果没有LPN加上数量满足5的整倍数，那么从补货区，补货货位获取能够开的LPN，有效期从大到小生成备货单
	/// </summary>
	public partial class ShippingWaveStoreMulitLotStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
	{

	}
}
