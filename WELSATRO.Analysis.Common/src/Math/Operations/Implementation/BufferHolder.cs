/*
 * Keeps one disposable vector buffer that grows when needed, plus a flexible partial view sized to
 * the length last requested, so repeated work can reuse the same memory.
 */
using System;
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation {
    class BufferHolder<T> {
        public IDisposableVector<T> Buffer { get; private set; }
        public IFlexiblePartialVector<T> Partial { get; private set; }

        /// <summary>
        /// A buffer that is long enough is kept and only the view is resized. A longer request
        /// disposes the old buffer and allocates a new one. Example: Allocate(10) then Allocate(4)
        /// keeps the 10-element buffer with a 4-element view; a following Allocate(12) replaces the
        /// buffer.
        /// </summary>
        public void Allocate(long length) {
            if (this.Buffer == null) {
                this.Buffer = Vectors.NewDisposableVector<T>(length);
                this.Partial = ((IVector<T>)this.Buffer).GetFlexiblePartial(0, length);
                return;
            }

            if (this.Buffer.Length < length) {
                this.Buffer.Dispose();
                this.Buffer = Vectors.NewDisposableVector<T>(length);
                this.Partial = ((IVector<T>)this.Buffer).GetFlexiblePartial(0, length);
                return;
            }

            if (this.Partial.Length != length)
                this.Partial.SetPartial(0, length);
        }

        /// <summary>
        /// Disposes the buffer and clears both references, so a later Allocate starts from scratch.
        /// </summary>
        private void Cleanup() {
            if (this.Buffer == null)
                return;

            this.Buffer.Dispose();
            this.Buffer = null;
            this.Partial = null;
        }
    }
}
