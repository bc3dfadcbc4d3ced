// ICacheProvider is no type of SCM.WMS7.DTO.WebApi.Outbound: it is the framework's cache provider,
// Quantum.FrameWorkCore.Cache.ICacheProvider (what CacheManager.GetCache() returns), which a type of this name
// would make ambiguous in files importing both namespaces.
