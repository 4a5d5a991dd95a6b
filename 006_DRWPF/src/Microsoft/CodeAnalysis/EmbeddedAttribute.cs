/*
 * Declares an empty, sealed attribute class with internal access in the Microsoft.CodeAnalysis
 * namespace.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    sealed class EmbeddedAttribute : Attribute
    {
    }
}
