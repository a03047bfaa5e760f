/*
 * Helpers that view a fixed-size inline buffer as a span of its element type, or reach one element
 * by reference. Neither checks the length or index against the buffer size.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal sealed class InlineArrayHelpers {
    internal static ReadOnlySpan<TElement> InlineArrayAsReadOnlySpan<TBuffer, TElement>(in TBuffer buffer, int length) {
        return MemoryMarshal.CreateReadOnlySpan<TElement>(ref Unsafe.As<TBuffer, TElement>(ref Unsafe.AsRef(in buffer)), length);
    }
    internal static ref TElement InlineArrayElementRef<TBuffer, TElement>(ref TBuffer buffer, int index) {
        return ref Unsafe.Add(ref Unsafe.As<TBuffer, TElement>(ref buffer), index);
    }
}

/// <summary>
/// Holds five elements of T laid out in place.
/// </summary>
[InlineArray(5)]
[StructLayout(LayoutKind.Auto)]
internal struct InlineBuffer<T> {
    private T _element0;
}
