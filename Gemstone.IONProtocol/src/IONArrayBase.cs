using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents the base class of ION arrays: a fixed-length array of elements whose binary image is
/// an optional header followed by a body that the subclasses define.
/// </summary>
/// <typeparam name="T">Type of the elements.</typeparam>
public abstract class IONArrayBase<T> : IReadOnlyList<T>, IIONValue
{
    /// <summary>
    /// Marker byte that ends an array of structures.
    /// </summary>
    public const byte EndOfStructureArray = 0xF9;

    private T[] m_items;

    /// <summary>
    /// Creates a new array of a given length.
    /// </summary>
    /// <param name="length">Length of the array to create.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="length"/> cannot be less than zero.</exception>
    protected IONArrayBase(int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        m_items = new T[length];
    }

    /// <summary>
    /// Creates a new array with the elements in <paramref name="value"/>.
    /// </summary>
    /// <param name="value">Value to create the array with.</param>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> cannot be <c>null</c>.</exception>
    protected IONArrayBase(IReadOnlyList<T> value)
    {
        ArgumentNullException.ThrowIfNull(value);
        m_items = [.. value];
    }

    /// <summary>
    /// Gets the backing array of elements.
    /// </summary>
    public T[] Items => m_items;

    /// <summary>
    /// Gets the number of elements.
    /// </summary>
    public int Length => m_items.Length;

    /// <summary>
    /// Gets a reference to the element at <paramref name="index"/>, so it can be read, assigned or changed in place.
    /// </summary>
    /// <param name="index">The index of the element.</param>
    public ref T this[int index] => ref m_items[index];

    int IReadOnlyCollection<T>.Count => m_items.Length;

    T IReadOnlyList<T>.this[int index] => m_items[index];

    IONType IIONValue.Type => GetIONType();

    object? IIONValue.Value => m_items;

    /// <summary>
    /// Changes the number of elements, keeping those that still fit.
    /// </summary>
    /// <param name="length">The new length.</param>
    public void Resize(int length) => Array.Resize(ref m_items, length);

    /// <inheritdoc />
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)m_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    #region [ Binary Image ]

    /// <summary>
    /// Gets the <see cref="IONType"/> of the array.
    /// </summary>
    protected abstract IONType GetIONType();

    /// <summary>
    /// Gets the length of the header; none by default.
    /// </summary>
    protected virtual int HeaderLength => 0;

    /// <summary>
    /// Gets the length of the body.
    /// </summary>
    protected abstract int BodyLength { get; }

    /// <summary>
    /// Generates the header; none by default.
    /// </summary>
    protected virtual int GenerateHeaderImage(byte[] buffer, int startIndex) => 0;

    /// <summary>
    /// Parses the header; none by default.
    /// </summary>
    protected virtual int ParseHeaderImage(byte[] buffer, int startIndex, int length) => 0;

    /// <summary>
    /// Generates the body.
    /// </summary>
    protected abstract int GenerateBodyImage(byte[] buffer, int startIndex);

    /// <summary>
    /// Parses the body.
    /// </summary>
    protected abstract int ParseBodyImage(byte[] buffer, int startIndex, int length);

    /// <inheritdoc />
    public int BinaryLength => HeaderLength + BodyLength;

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int index = startIndex;
        index += GenerateHeaderImage(buffer, index);
        index += GenerateBodyImage(buffer, index);
        return index - startIndex;
    }

    /// <inheritdoc />
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        int index = startIndex;
        index += ParseHeaderImage(buffer, index, length);
        index += ParseBodyImage(buffer, index, length - (index - startIndex));
        return index - startIndex;
    }

    #endregion

    #region [ Static ]

    /// <summary>
    /// Converts each element of <paramref name="source"/> into an element of this array type.
    /// </summary>
    protected static T[] Cast<TSource>(IReadOnlyList<TSource> source, Func<TSource, T> converter) =>
        [.. source.Select(converter)];

    /// <summary>
    /// Copies the elements of <paramref name="array"/>.
    /// </summary>
    protected static T[] Cast<TArray>(TArray array) where TArray : IONArrayBase<T> =>
        [.. array.m_items];

    /// <summary>
    /// Converts each element of <paramref name="array"/>.
    /// </summary>
    protected static TResult[] Cast<TArray, TResult>(TArray array, Func<T, TResult> converter) where TArray : IONArrayBase<T> =>
        [.. array.m_items.Select(converter)];

    #endregion
}
