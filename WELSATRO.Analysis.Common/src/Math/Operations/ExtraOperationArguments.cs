/*
 * Bit flags for arguments beyond base, operand and target; they combine by OR, e.g.
 * ScaleFactor|Length is 0x03.
 */
using System;

namespace WELSATRO.Analysis.Common.Math.Operations {
    [Flags]
    public enum ExtraOperationArguments {
        None              = 0x00, // 00000000
        ScaleFactor       = 0x01, // 00000001
        Length            = 0x02, // 00000010
        Rows              = 0x04, // 00000100
        Columns           = 0x08, // 00001000
        ColumnIndex       = 0x10 // 00010000
    }
}
