using System;

namespace WELSATRO.Analysis.Common.Algorithm.Metadata {

    /// <summary>
    /// Flag values, so Left and Right can be combined. Default, being zero, sets no side. Vector
    /// marks a vector of the matrix's size, Matching a matrix of the same shape, RowsEqual one with
    /// as many rows.
    /// </summary>
    [Flags]
    public enum CompatibilityType {
        Default   = 0x00,
        Vector    = 0x01,
        Left      = 0x02,
        Right     = 0x04,
        Matching  = 0x08,
        RowsEqual = 0x10
    }

}
