/*
 * Defines a sealed, non-inherited attribute carrying nullable flags as a byte array, allowed once
 * per class, event, field, generic parameter, parameter, property or return value.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Event |
        AttributeTargets.Field |
        AttributeTargets.GenericParameter |
        AttributeTargets.Parameter |
        AttributeTargets.Property |
        AttributeTargets.ReturnValue,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// Wraps the single flag in a one-element array, so NullableFlags is an array whichever
        /// constructor runs.
        /// </summary>
        public NullableAttribute(byte b)
        {
            this.NullableFlags = new byte[] { b };
        }
        public NullableAttribute(byte[] b)
        {
            this.NullableFlags = b;
        }
    }
}
