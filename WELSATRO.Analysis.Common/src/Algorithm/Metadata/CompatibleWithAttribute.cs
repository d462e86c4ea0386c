/*
 * Constrains a property to be compatible with another property named by string, with a
 * compatibility type and level that default to Default and Operand. It takes property-only,
 * repeatable usage from its base.
 */
using System;

namespace WELSATRO.Analysis.Common.Algorithm.Metadata
{
    public sealed class CompatibleWithAttribute : AlgorithmInterfaceConstraintAttribute
    {
        public CompatibleWithAttribute(string propertyName, CompatibilityType type = CompatibilityType.Default, CompatibilityLevel level = CompatibilityLevel.Operand)
        {
            PropertyName = propertyName;
            Type = type;
            Level = level;
        }

        /// <summary>
        /// Lets a caller pick the level while keeping the default type.
        /// </summary>
        public CompatibleWithAttribute(string propertyName, CompatibilityLevel level)
            : this(propertyName, CompatibilityType.Default, level)
        {
        }

        public string PropertyName { get; set; }

        public CompatibilityType Type { get; set; }

        public CompatibilityLevel Level { get; set; }
    }
}
