/*
 * Value-type vector returning its native address as a long, with length and stride as outputs.
 */
using WELSATRO.Analysis.Common.Math.Operations.Marker;

namespace WELSATRO.Analysis.Common.Math.Vector {
    public interface INativeVector<T>: IVector<T> where T: struct {

        long GetPointer(out long length, out long stride);

    }

}
