/*
 * Declares internal sealed attribute types under the Microsoft.CodeAnalysis and
 * System.Runtime.CompilerServices namespaces. NullableAttribute stores a byte array of flags, and
 * RefSafetyRulesAttribute stores an integer version. Neither type has any behaviour beyond holding
 * its value.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute { }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field |
                    AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue |
                    AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;
        /// <summary>
        /// A single byte is wrapped in a one-element array, so readers get the value from the same
        /// field whichever constructor was used.
        /// </summary>
        public NullableAttribute(byte value) => NullableFlags = new byte[] { value };
        public NullableAttribute(byte[] value) => NullableFlags = value;
    }

    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;
        public RefSafetyRulesAttribute(int version) => Version = version;
    }
}
