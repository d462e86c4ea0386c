/*
 * Describes an algorithm that reads a Kronecker matrix and reports how many sparse factors to
 * extract. The attributes mark each member's role: the matrix is an input, the buffer provider a
 * dependency, and the factor count a read-only output.
 */
using System.Diagnostics.CodeAnalysis;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;

namespace WELSATRO.Analysis.PetriNet.GeneratorComposer
{
    public interface IAunfMatrixSplitHeuristicAlgorithm<T> : IAlgorithm
    {
        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Input]
        IKroneckerMatrix<T> KroneckerMatrix { get; set; }

        /// <summary>
        /// Marked Dependency rather than Input, so the algorithm metadata tags it apart from the
        /// matrix.
        /// </summary>
        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Dependency]
        IBufferProvider BufferProvider { get; set; }

        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Output]
        int NumberOfSparseFactorsToExtract { get; }
    }
}
