/*
 * Attribute pairing a code-generation option with a value on a class, method or property, plus the
 * enum of options; one target may carry it several times.
 */
using System;

namespace Unity.IL2CPP.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    public class Il2CppSetOptionAttribute : Attribute
    {
        public Il2CppSetOptionAttribute(Option option, object value)
        {
            Option = option;
            Value = value;
        }

        private Option Option { set; get; }
        private object Value { set; get; }
    }

    public enum Option
    {
        /// <summary>
        /// Starting at 1 makes ArrayBoundsChecks 2 and DivideByZeroChecks 3.
        /// </summary>
        NullChecks = 1,
        ArrayBoundsChecks,
        DivideByZeroChecks
    }
}
