// PutDownMoveProcessor is the piece-location optimisation flow step in
// src/Common/Processor/AnalysisOptimize/SkuPieceLocOptimizeAdj/Flow/PutDownMoveProcessor.cs; the empty placeholder
// that stood here (SCM.WMS7.DTO.Api.PutDownMoveProcessor) made the name ambiguous for PieceLocMovePutDownAdditionalProcess.
