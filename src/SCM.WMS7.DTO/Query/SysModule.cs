// SysModule is no type of SCM.WMS7.DTO.Query: every use in src/ is SysModule.Module.X, the enum of the namespace
// SCM.WMS7.DTO.Enum.SysModule, which a class of this name would hide in files importing SCM.WMS7.DTO.Query.
