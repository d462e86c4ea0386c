/*
 * Marker attribute with no data; only its presence on a property matters.
 */
using System;

namespace WELSATRO.Analysis.Common.Algorithm.Metadata
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionalAttribute : Attribute
    {
        public OptionalAttribute()
        {
        }
    }
}
