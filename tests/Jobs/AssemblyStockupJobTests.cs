using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SCM.WMS7.Tests.Jobs
{
    /// <summary>
    /// The stock-up of an assembly order (JOBS.md V2) and of a disassembly order (V3) over HTTP: the components, or the kits,
    /// are stocked up by the owner's allocation rule and picked from the stock-up to the order's location (issue 28).
    /// </summary>
    [Collection("host")]
    public class AssemblyStockupJobTests
    {
        private readonly HostFixture host;

        public AssemblyStockupJobTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public async Task V2_an_assembly_orders_two_components_are_stocked_up_by_the_owners_allocation_rule_and_picked_from_the_stock_up()
        {
            // A kit of one of Sku and two of Sku2 (5 and 8 in stock on the goods' location), the owner's assembly stock-up
            // switched on (SYS-10248) under a stock-up rule of one line and an allocation rule of one line.
            var goods = InboundData.NewGoodsOfTwo();
            var kit = "K" + goods.Sku.Substring(1);
            InboundData.Exec("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, LOT_TEMPLATE_ID, WH_ID, IS_ACTIVE) SELECT OWNER_ID, @k, @k, PACK_ID, LOT_TEMPLATE_ID, WH_ID, 'Y' FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s;"
                             + "INSERT INTO sku_rule (OWNER_ID, SKU_ID, IS_CONSUMABLES, IS_TRACK_VENDOR, IS_QC, IS_SERIAL, IS_SHELF_LIFE, WH_ID) SELECT OWNER_ID, @k, 'N', 'N', 'N', 'N', 'N', WH_ID FROM sku_rule WHERE OWNER_ID = @o AND SKU_ID = @s;"
                             + "INSERT INTO bom (BOM_ID, OWNER_ID, SKU_ID, IS_ACTIVE) VALUES (@k, @o, @k, 'Y');"
                             + "INSERT INTO bom_detail (BOM_ID, COMPONENT_SKU_ID, COMPONENT_SKU_NAME, BOM_QTY, LINE_ID) VALUES (@k, @s, @s, 1, 1), (@k, @s2, @s2, 2, 2);"
                             + "INSERT INTO allocate_rule (ALLOCATE_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y'); INSERT INTO allocate_rule_detail (ALLOCATE_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE) VALUES (@o, 1, 1, 'Y');"
                             + "UPDATE sku_rule SET ALLOCATE_RULE_ID = @o WHERE OWNER_ID = @o;"
                             + "INSERT INTO stockup_rule (STOCKUP_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y'); INSERT INTO stockup_rule_detail (STOCKUP_RULE_ID, FIELD_ID, IS_STOCKUP_TRACKING) VALUES (@o, 'SKU_ID', 'Y');"
                             + "UPDATE owner SET STOCKUP_RULE_ID = @o WHERE OWNER_ID = @o;"
                             + "INSERT INTO owner_work_setting (OWNER_ID, SETTING_ID, VALUE) VALUES (@o, 'SYS-10248', 'Assembly');",
                new { k = kit, o = goods.Owner, s = goods.Sku, s2 = goods.Sku2 });
            InboundData.NewStock(goods, 5m, "LPN" + goods.Sku);
            InboundData.NewStock(new InboundData.Goods { Owner = goods.Owner, Sku = goods.Sku2, Pack = goods.Pack, Loc = goods.Loc }, 8m, "LPN" + goods.Sku2);
            InboundData.NumberRule("ASSEMBLY_ORDER", "AS");
            InboundData.NumberRule("ASSEMBLY_PICK_DETAIL", "AP");
            await InboundData.SysCodes(host.Client, "AssemblyStatus", 10, 30, 50, 70, 90, 150, 160);
            var id = (string)await InboundData.Post(host.Client, "AssemblyService/AddAssemblyOrder", new
            {
                adto = new { OWNER_ID = goods.Owner, SKU_ID = kit, ASSEMBLY_QTY = 3m, ASSEMBLY_MODE = "Standard", ASSEMBLY_LOC = goods.Dock },
                param = new { IsSaveBomDetail = true }
            });

            // 3 of Sku and 6 of Sku2 are stocked up from the goods' location, each component for its whole quantity.
            Assert.All((JArray)await InboundData.Post(host.Client, "AssemblyAppService/AutoStockupAsPossible", new { assemblyId = id }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            Assert.Equal(new[] { (goods.Sku, 3m, goods.Loc, "Assembly"), (goods.Sku2, 6m, goods.Loc, "Assembly") },
                InboundData.Rows("SELECT SKU_ID, STOCKUP_QTY, LOC, PRODUCTION_TYPE FROM production_stockup_detail WHERE PRODUCTION_ORDER_ID = @id ORDER BY SKU_ID", new { id })
                    .Select(r => ((string)r["SKU_ID"], StockData.Dec(r["STOCKUP_QTY"]), (string)r["LOC"], (string)r["PRODUCTION_TYPE"])));
            Assert.Equal(new[] { 3m, 6m }, InboundData.Rows("SELECT STOCKUP_QTY FROM assembly_bom_detail WHERE ASSEMBLY_ID = @id ORDER BY LINE_ID", new { id }).Select(r => StockData.Dec(r["STOCKUP_QTY"])));

            // Confirming the stock-up allocates and picks it from the goods' location to the order's dock.
            Assert.All((JArray)await InboundData.Post(host.Client, "AssemblyAppService/AutoStockupConfirmAsPossible", new { assemblyId = id }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            Assert.Equal(new[] { 3m, 6m }, InboundData.Rows("SELECT PICKED_QTY FROM production_stockup_detail WHERE PRODUCTION_ORDER_ID = @id ORDER BY SKU_ID", new { id }).Select(r => StockData.Dec(r["PICKED_QTY"])));
            Assert.Equal(new[] { (goods.Sku, 3m), (goods.Sku2, 6m) }, InboundData.Rows("SELECT SKU_ID, SUM(PICKED_QTY) Q FROM assembly_pick_detail WHERE ASSEMBLY_ID = @id GROUP BY SKU_ID ORDER BY SKU_ID", new { id })
                .Select(r => ((string)r["SKU_ID"], StockData.Dec(r["Q"]))));
            Assert.Equal(("50", "30"), (Convert.ToString(InboundData.Scalar("SELECT ASSEMBLY_STATUS FROM assembly_order WHERE ASSEMBLY_ID = @id", new { id })),
                Convert.ToString(InboundData.Scalar("SELECT STOCKUP_STATUS_SC FROM assembly_order WHERE ASSEMBLY_ID = @id", new { id }))));
            Assert.Equal((2m, 2m, 3m, 6m), (StockData.OnLoc(goods.Sku, goods.Loc), StockData.OnLoc(goods.Sku2, goods.Loc), StockData.OnLoc(goods.Sku, goods.Dock), StockData.OnLoc(goods.Sku2, goods.Dock)));
        }

        [Fact]
        public async Task V3_a_disassembly_orders_kits_are_stocked_up_by_the_owners_allocation_rule_and_picked_from_the_stock_up()
        {
            // 3 kits (one of Sku, two of Sku2) on the goods' location; the owner's disassembly stock-up switched on under the
            // same stock-up and allocation rules as the assembly's.
            var goods = InboundData.NewGoodsOfTwo();
            var kit = "K" + goods.Sku.Substring(1);
            InboundData.Exec("INSERT INTO sku (OWNER_ID, SKU_ID, SKU_NAME, PACK_ID, LOT_TEMPLATE_ID, WH_ID, IS_ACTIVE) SELECT OWNER_ID, @k, @k, PACK_ID, LOT_TEMPLATE_ID, WH_ID, 'Y' FROM sku WHERE OWNER_ID = @o AND SKU_ID = @s;"
                             + "INSERT INTO sku_rule (OWNER_ID, SKU_ID, IS_CONSUMABLES, IS_TRACK_VENDOR, IS_QC, IS_SERIAL, IS_SHELF_LIFE, WH_ID, ALLOCATE_RULE_ID) SELECT OWNER_ID, @k, 'N', 'N', 'N', 'N', 'N', WH_ID, @o FROM sku_rule WHERE OWNER_ID = @o AND SKU_ID = @s;"
                             + "INSERT INTO bom (BOM_ID, OWNER_ID, SKU_ID, IS_ACTIVE) VALUES (@k, @o, @k, 'Y');"
                             + "INSERT INTO bom_detail (BOM_ID, COMPONENT_SKU_ID, COMPONENT_SKU_NAME, BOM_QTY, LINE_ID) VALUES (@k, @s, @s, 1, 1), (@k, @s2, @s2, 2, 2);"
                             + "INSERT INTO allocate_rule (ALLOCATE_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y'); INSERT INTO allocate_rule_detail (ALLOCATE_RULE_ID, LINE_ID, EXECUTE_SEQ_NO, IS_ACTIVE) VALUES (@o, 1, 1, 'Y');"
                             + "INSERT INTO stockup_rule (STOCKUP_RULE_ID, IS_ACTIVE) VALUES (@o, 'Y'); INSERT INTO stockup_rule_detail (STOCKUP_RULE_ID, FIELD_ID, IS_STOCKUP_TRACKING) VALUES (@o, 'SKU_ID', 'Y');"
                             + "UPDATE owner SET STOCKUP_RULE_ID = @o WHERE OWNER_ID = @o;"
                             + "INSERT INTO owner_work_setting (OWNER_ID, SETTING_ID, VALUE) VALUES (@o, 'SYS-10248', 'Disassembly');",
                new { k = kit, o = goods.Owner, s = goods.Sku, s2 = goods.Sku2 });
            InboundData.NewStock(new InboundData.Goods { Owner = goods.Owner, Sku = kit, Pack = goods.Pack, Loc = goods.Loc }, 3m, "LPN" + kit);
            InboundData.NumberRule("DISASSEMBLY_ORDER", "DS");
            InboundData.NumberRule("DISASSEMBLY_PICK_DETAIL", "DP");
            await InboundData.SysCodes(host.Client, "DisassemblyStatus", 10, 30, 50, 70, 90, 150, 160);
            var id = (string)await InboundData.Post(host.Client, "DisassemblyService/AddDisassemblyOrder", new
            {
                dto = new { OWNER_ID = goods.Owner, SKU_OWNER_ID = goods.Owner, SKU_ID = kit, DISASSEMBLY_QTY = 2m, DISASSEMBLY_MODE = "Standard", DISASSEMBLY_LOC = goods.Dock },
                param = new { IsSaveBomDetail = true }
            });

            // 2 kits are stocked up from the goods' location, then allocated and picked from it to the order's dock.
            await InboundData.Post(host.Client, "DisassemblyAppService/AutoStockupAsPossible", new { disassemblyId = id });
            Assert.Equal(new[] { (kit, 2m, goods.Loc, "Disassembly") }, InboundData.Rows("SELECT SKU_ID, STOCKUP_QTY, LOC, PRODUCTION_TYPE FROM production_stockup_detail WHERE PRODUCTION_ORDER_ID = @id", new { id })
                .Select(r => ((string)r["SKU_ID"], StockData.Dec(r["STOCKUP_QTY"]), (string)r["LOC"], (string)r["PRODUCTION_TYPE"])));
            Assert.All((JArray)await InboundData.Post(host.Client, "DisassemblyAppService/AutoStockupConfirmAsPossible", new { disassemblyId = id }), r => Assert.True((string)r["IS_OK"] == "Y", (string)r["ERROR_MSG"]));
            Assert.Equal((2m, 2m), (StockData.Dec(InboundData.Scalar("SELECT PICKED_QTY FROM production_stockup_detail WHERE PRODUCTION_ORDER_ID = @id", new { id })),
                StockData.Dec(InboundData.Scalar("SELECT SUM(PICKED_QTY) FROM disassembly_pick_detail WHERE DISASSEMBLY_ID = @id", new { id }))));
            Assert.Equal(("50", "30"), (Convert.ToString(InboundData.Scalar("SELECT DISASSEMBLY_STATUS FROM disassembly_order WHERE DISASSEMBLY_ID = @id", new { id })),
                Convert.ToString(InboundData.Scalar("SELECT STOCKUP_STATUS_SC FROM disassembly_order WHERE DISASSEMBLY_ID = @id", new { id }))));
            Assert.Equal((1m, 2m), (StockData.OnLoc(kit, goods.Loc), StockData.OnLoc(kit, goods.Dock)));
        }
    }
}
