/*
 * Declares two internal attribute types: Embedded, a data-free marker for types, and
 * IsByRefLikeAttribute, the attribute C# associates with ref struct types.
 */
using System;

namespace Microsoft.CodeAnalysis
{
#pragma warning disable
    /// <summary>
    /// Allowed once per type, on classes, structs, enums, interfaces and delegates.
    /// </summary>
    [System.AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false)]
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
    #pragma warning restore    
}
namespace System.Runtime.CompilerServices
{
#pragma warning disable
    /// <summary>
    /// Tagged with the Embedded marker above; Inherited = false keeps derived types from picking it
    /// up.
    /// </summary>
    [Microsoft.CodeAnalysis.Embedded]
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
    internal sealed class IsByRefLikeAttribute : Attribute
    {
        public IsByRefLikeAttribute()
        {
        }
    }
    #pragma warning restore
}
