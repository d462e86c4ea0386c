/*
 * Matrix given as a Kronecker product, exposing and enumerating its factor matrices.
 */
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace WELSATRO.Analysis.Common.Math.Matrix {
    public interface IKroneckerMatrix<T>: IMatrix<T>, IEnumerable<IMatrix<T>> {

        IList<IMatrix<T>> Factors { get; }

    }

}
