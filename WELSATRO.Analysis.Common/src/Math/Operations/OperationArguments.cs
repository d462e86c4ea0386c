/*
 * Attribute describing an operation signature: base, operand and target types, extra-argument
 * flags, and a return type settable by name.
 */
using System;

namespace WELSATRO.Analysis.Common.Math.Operations {
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
    sealed class OperationArguments : Attribute {

        public OperationArguments(Type @base, Type operand, Type target, 
            ExtraOperationArguments extra, params ExtraOperationArguments[] additionalExtra) {
            
            Base   = @base;
            Operand    = operand;
            Target = target;
            Extra  = extra;

            // ORs every extra flag into one mask, e.g. ScaleFactor and Length give 0x03; a named
            // Extra on the attribute later replaces this whole value.
            for (int i = 0; i < additionalExtra.Length; i++) {
                Extra |= additionalExtra[i];
            }
        }

        public Type Base { get; private set; }
        public Type Operand { get; private set; }
        public Type Target { get; set; }
        public ExtraOperationArguments Extra { get; set; }
        public Type Return { get; set; }
        
    }
}
