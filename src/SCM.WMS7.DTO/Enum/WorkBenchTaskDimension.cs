namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// The task dimensions of a workstation assignment rule line. A dimension belongs to the module of the workbench
    /// that serves its orders (AssignWorkbenchProcessor.CheckTaskDimensionMatchModule): SO, the shipping order, which
    /// the processor takes as outbound (GetWorkBenchType), to the outbound workbench, pick and sowing
    /// (WorkbenchServiceFactory); the tree names no workbench for the others.
    /// </summary>
    public enum WorkBenchTaskDimension
    {
        [WorkBench.ReferenceModule(Module.拣货播种)]
        SO,
        EXTD01,
        UA,
        OA,
        EXTD900,
        Order,
    }
}
