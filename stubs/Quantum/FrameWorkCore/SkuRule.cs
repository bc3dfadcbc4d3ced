// SkuRule is no type of the framework (Quantum.FrameWorkCore): the files that read SkuRule.X mean a property of
// their own class (private sku_rule SkuRule, as GarbetroService.cs:208 declares), which a class of this name hid.
