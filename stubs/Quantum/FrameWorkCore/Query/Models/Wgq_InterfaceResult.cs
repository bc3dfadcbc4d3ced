// Stand-in for the maker's framework (Quantum.FrameWorkCore.Query.Models): Wgq_InterfaceResult carries the
// model's wEntryResponse rows, which the stand-ins can't reference, so it is declared in
// src/Quantum.FrameWorkCore.Query.Models/Wgq_InterfaceResult.cs.
