/*
 * Matrix held as a list of weighted matrix terms, enumerable term by term, with a settable index
 * naming the diagonal term.
 */
using System.Collections;
using System.Collections.Generic; 
using System.Diagnostics.Contracts;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Matrix {

    public interface ILinearCombinationMatrix<T>: IMatrix<T>, IEnumerable<IWeightedMatrix<T>> {

        IList<IWeightedMatrix<T>> Terms { get; }

        int IndexOfDiagonal { get; set; }

    }

}
