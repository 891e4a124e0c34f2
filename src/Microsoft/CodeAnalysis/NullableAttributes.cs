/*
 * Declares the attribute types the C# compiler uses for nullable metadata; NullableAttribute only
 * stores the flag bytes given.
 */
using System;

namespace Microsoft.CodeAnalysis {
  sealed class EmbeddedAttribute : Attribute {
  }
 }
namespace System.Runtime.CompilerServices {
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
  sealed class NullableAttribute : Attribute {
      public readonly byte[] NullableFlags;

      /// <summary>
      /// Wraps the single flag in a one-element array.
      /// </summary>
      public NullableAttribute(byte flag) {
        this.NullableFlags = new byte[] {
            flag
        };
    }
    public NullableAttribute(byte[] flags) {
        this.NullableFlags = flags;
    }
  }
 }
