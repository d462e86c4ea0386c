using System;

namespace WELSATRO.Analysis.Common.Algorithm.Metadata {

    /// <summary>
    /// Flag values, so Left and Right can be combined. Default, being zero, sets no side.
    /// </summary>
    [Flags]
    public enum CompatibilityType {
        Default = 0x00,
        Left    = 0x02,
        Right   = 0x04
    }

}
