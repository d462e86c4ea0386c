/*
 * Links a property to an input property named by string. The name is not checked by the compiler,
 * so renaming that property needs a manual update.
 */
using System;

namespace WELSATRO.Analysis.Common.Algorithm.Metadata
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InPlaceAttribute : Attribute
    {
        public InPlaceAttribute(string inputPropertyName)
        {
            InputPropertyName = inputPropertyName;
        }

        public string InputPropertyName { get; set; }
    }
}
