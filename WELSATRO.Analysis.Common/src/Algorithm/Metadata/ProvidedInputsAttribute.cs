/*
 * Lists property names given as separate arguments. Calling it with no arguments yields an empty
 * array, not null.
 */
using System;

namespace WELSATRO.Analysis.Common.Algorithm.Metadata
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ProvidedInputsAttribute : Attribute
    {
        public ProvidedInputsAttribute(params string[] propertyNames)
        {
            PropertyNames = propertyNames;
        }

        public string[] PropertyNames { get; set; }
    }
}
