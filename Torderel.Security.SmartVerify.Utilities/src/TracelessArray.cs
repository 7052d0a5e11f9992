/*
 * Wraps an array together with a pinned GCHandle allocated on it, so the array stays reachable and
 * is not moved by the garbage collector until Dispose zeroes every element and then frees the
 * handle. The constructors either allocate a new
 * array, adopt a caller's array by reference, or adopt an array along with a handle allocated
 * elsewhere; in each case Dispose later frees the stored handle. All CopyFrom overloads funnel
 * into one Array.Copy from index 0 whose count is clamped to this array's size. Copying 10
 * elements into a 4-element instance therefore copies 4, while a source shorter than the count
 * throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Torderel.Security.SmartVerify.Utilities;

/// <summary>
/// Represents a <see langword="class" /> that protects the allocated memory of an array from being observed by the garbage collector.
/// </summary>
/// <typeparam name="T">The type of the array.</typeparam>
public class TracelessArray<T> : IDisposable, IEnumerable<T>
{
    #region Fields

    /// <summary>
    /// Allocated by the first two constructors and supplied by the third; Dispose frees it exactly
    /// once.
    /// </summary>
    private GCHandle pinnedHandle;
    /// <summary>
    /// Guards Dispose so that the clear and the handle release run only on the first call.
    /// </summary>
    private bool isDisposed;

    #endregion

    #region Properties

    /// <summary>
    /// Gets the protected <typeparamref name="T" /> array.
    /// </summary>
    public T[] Values { get; }

    /// <inheritdoc cref="Array.Length" />
    public int Length => Values.Length;

    #endregion

    #region Constructors

    /// <summary>
    /// Constructs a new instance of <see cref="TracelessArray{T}" />.
    /// </summary>
    /// <param name="size">The number elements of <typeparamref name="T" /> to protect.</param>
    public TracelessArray(int size = 0)
    {
        // Size 0 uses the shared empty array instance instead of allocating, and a negative size
        // throws from the array allocation.
        this.Values = size is 0 ? Array.Empty<T>() : new T[size];
        // The pinned handle keeps the array alive and in place, so no copy is left behind by a
        // compacting collection, until Free is called.
        this.pinnedHandle = GCHandle.Alloc(this.Values, GCHandleType.Pinned);
    }

    /// <summary>
    /// Constructs a new instance of <see cref="TracelessArray{T}" /> and protects <paramref name="values" />.
    /// </summary>
    /// <param name="values">The array whose memory should be protected.</param>
    public TracelessArray(T[] values)
    {
        // The caller's array is stored by reference, not copied, so disposing this instance zeroes
        // the caller's array too.
        this.Values = values;
        this.pinnedHandle = GCHandle.Alloc(this.Values, GCHandleType.Pinned);
    }

    /// <summary>
    /// Constructs a new instance of <see cref="TracelessArray{T}" /> and protects <paramref name="values" />.
    /// </summary>
    /// <param name="values">The array whose memory should be protected.</param>
    /// <param name="pinnedHandle">The previously allocated <see cref="GCHandle" />.</param>
    public TracelessArray(T[] values, GCHandle pinnedHandle)
    {
        // Takes over the given handle. Dispose will free it, so the caller must not free it as
        // well.
        this.Values = values;
        this.pinnedHandle = pinnedHandle;
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Copies the entire <paramref name="values" /> array to this destination array.
    /// The total destination space is limited by the size of this destination array.
    /// </summary>
    /// <param name="values">The <see cref="TracelessArray{T}" /> that should be copied to this <see cref="TracelessArray{T}" />.</param>
    public void CopyFrom(TracelessArray<T> values)
        => CopyFrom(values, values.Length);

    /// <summary>
    /// Copies the <paramref name="values" /> array with the given elements amount <paramref name="length" /> to this destination array.
    /// The total destination space is limited by the size of this destination array.
    /// </summary>
    /// <param name="values">The <see cref="TracelessArray{T}" /> that should be copied to this <see cref="TracelessArray{T}" />.</param>
    /// <param name="length">The number of elements of <paramref name="values" /> to be copied.</param>  
    public void CopyFrom(TracelessArray<T> values, int length)
        => CopyFrom(values, (long)length);

    /// <summary>
    /// Copies the <paramref name="values" /> array with the given elements amount <paramref name="length" /> to this destination array.
    /// The total destination space is limited by the size of this destination array.
    /// </summary>
    /// <param name="values">The <see cref="TracelessArray{T}" /> that should be copied to this <see cref="TracelessArray{T}" />.</param>
    /// <param name="length">The number of elements of <paramref name="values" /> to be copied.</param> 
    public void CopyFrom(TracelessArray<T> values, long length)
        => CopyFrom(values.Values, length);

    /// <summary>
    /// Copies the <paramref name="values" /> array to this destination array.
    /// The total destination space is limited by the size of this destination array.
    /// </summary>
    /// <param name="values">The array that should be copied to this <see cref="TracelessArray{T}" />.</param>
    public void CopyFrom(T[] values)
        => CopyFrom(values, values.Length);

    /// <summary>
    /// Copies the <paramref name="values" /> array with the given elements amount <paramref name="length" /> to this destination array.
    /// The total destination space is limited by the size of this destination array.
    /// </summary>
    /// <param name="values">The array that should be copied to this <see cref="TracelessArray{T}" />.</param>
    /// <param name="length">The number of elements of <paramref name="values" /> to be copied.</param>  
    public void CopyFrom(T[] values, int length)
        => CopyFrom(values, (long)length);

    /// <summary>
    /// Copies the <paramref name="values" /> array with the given elements amount <paramref name="length" /> to this destination array.
    /// The total destination space is limited by the size of this destination array.
    /// </summary>
    /// <param name="values">The array that should be copied to this <see cref="TracelessArray{T}" />.</param>
    /// <param name="length">The number of elements of <paramref name="values" /> to be copied.</param>  
    public void CopyFrom(T[] values, long length)
        => Array.Copy(values, 0, this.Values, 0, length <= this.Values.Length ? length : this.Values.Length);

    #endregion

    #region Public indexers

    /// <inheritdoc cref="Array.this[int]"/>
    public T this[int index]
    {
        // Indexing goes straight to the array with its normal bounds checks; it is not blocked
        // after Dispose, which only zeroes the elements.
        get => this.Values[index];
        set => this.Values[index] = value;
    }

    #endregion

    #region IEnumerable<T> Members

    /// <inheritdoc cref="IEnumerable{T}.GetEnumerator" />
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)this.Values).GetEnumerator();

    #endregion

    #region IEnumerable Members

    /// <inheritdoc cref="IEnumerable.GetEnumerator" />
    IEnumerator IEnumerable.GetEnumerator() => this.Values.GetEnumerator();

    #endregion

    #region IDisposable Support

    /// <inheritdoc cref="IDisposable.Dispose" />
    public void Dispose()
    {
        // Runs the wipe and the handle release, then tells the runtime to skip finalization of
        // this object.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the allocated memory in this <see cref="TracelessArray{T}" /> as per the <paramref name="disposing" /> parameter.
    /// </summary>
    /// <param name="disposing"><see langword="true" /> to release both managed and unmanaged resources; <see langword="false" />, to release only unmanaged resources.</param>
    protected virtual void Dispose(bool disposing)
    {
        // A second Dispose returns here; without this check, Free would run on an already released
        // handle and throw InvalidOperationException.
        if (isDisposed)
        {
            return;
        }

        if (disposing)
        {
            // Elements are reset to default(T), which is zero for numeric types, while the handle
            // is still held and before it is freed.
            Array.Clear(Values);
            pinnedHandle.Free();
        }

        // Set even when disposing is false, in which case neither the clear nor the handle release
        // runs.
        isDisposed = true;
    }

    #endregion
}
