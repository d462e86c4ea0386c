/*
 * Flags selecting matrix regions, combined by OR; e.g. UpperTriangular 0x06 is
 * StrictUpperTriangular 0x04 plus Diagonal 0x02.
 */
using System;

namespace WELSATRO.Analysis.Common.Math.Matrix {

    [Flags]
    public enum PartialMask {
        /// <summary>
        /// Zero selects nothing; bit 0x01 belongs to no member.
        /// </summary>
        Undefined             = 0x00, // 00000000
        Diagonal              = 0x02, // 00000010
        StrictUpperTriangular = 0x04, // 00000100     
        StrictLowerTriangular = 0x08, // 00001000
        UpperTriangular       = StrictUpperTriangular | Diagonal, // 00000110
        LowerTriangular       = StrictLowerTriangular | Diagonal, // 00001010
        OffDiagonal           = StrictLowerTriangular | StrictUpperTriangular, // 00001100
        Full                  = StrictUpperTriangular | StrictLowerTriangular | Diagonal // 00001110
    }
}
