/*
 * Two abstract attribute bases for properties. Their internal constructors let only this assembly
 * derive from them, and only the constraint base may appear more than once on a property.
 */
using System;

namespace WELSATRO.Analysis.Common.Algorithm.Metadata
{
    [AttributeUsage(AttributeTargets.Property)]
    public abstract class AlgorithmInterfaceAttribute : Attribute
    {
        internal AlgorithmInterfaceAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public abstract class AlgorithmInterfaceConstraintAttribute : Attribute
    {
        internal AlgorithmInterfaceConstraintAttribute()
        {
        }
    }

}
