/*
 * Attribute attaching a short name to a class or field; several operations share one name.
 */
using System;

namespace WELSATRO.Analysis.Common.Math.Operations {

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
    sealed class OperationAlias : Attribute {

        public OperationAlias(string name) {
            Name = name;
        }

        public string Name { get; private set; }

    }

}
