// Quantum.FrameWorkCore.Utility.Extensions is a class, not a namespace: RemoveNull is one of its methods,
// in stubs/Quantum/FrameWorkCore/Utility/Extensions.cs.
