using System;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Math.Operations.Marker;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    unsafe partial class NativeSequentialSparseMatrixOperationsOfDouble :
        IVectorMatrixMultiplyFromLeftOperation<double>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<double>
    {

    }
}
