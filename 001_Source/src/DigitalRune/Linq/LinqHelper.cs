using System;
using System.Collections.Generic;


namespace DigitalRune.Linq
{
    /// <summary>
    /// Provides helper methods for LINQ methods.
    /// </summary>
    public static class LinqHelper
    {
        // ReSharper disable UnusedMember.Local

        /// <summary>
        /// Performs the specified action on each element of the
        /// <see cref="T:System.Collections.Generic.IEnumerable`1"/>.
        /// </summary>
        /// <typeparam name="T">
        /// The type of the elements of <paramref name="source" />.
        /// </typeparam>
        /// <param name="source">The source sequence.</param>
        /// <param name="action">The <see cref="Action{T}"/> delegate to perform on each element of the sequence.</param>
        /// <exception cref="ArgumentNullException">
        /// <para>
        /// <paramref name="action"/> is <see langword="null"/>.
        /// </para>
        /// </exception>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            // Checked before the source so a null action throws even when the source is null.
            if (action == null)
                throw new ArgumentNullException("action");

            // A null source is treated as an empty sequence and does nothing, unlike the standard
            // LINQ operators, which throw.
            if (source != null)
            {
                foreach (var item in source)
                    action(item);
            }
        }


        /// <summary>
        /// Searches for an element that matches the conditions defined by the specified predicate, and
        /// returns a zero-based index of the first occurrence within the entire
        /// <see cref="IEnumerable{T}"/>.
        /// </summary>
        /// <typeparam name="T">
        /// The type of the elements of <paramref name="source" />.
        /// </typeparam>
        /// <param name="source">The source sequence.</param>
        /// <param name="predicate">The <see cref="Predicate{T}"/> delegate that defines the conditions of the element to search for.</param>
        /// <returns>
        /// The zero-based index of the first occurrence of an element that matches the conditions defined by
        /// <paramref name="predicate" />, if found; otherwise, –1.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <para>
        /// <paramref name="predicate"/> is <see langword="null"/>.
        /// </para>
        /// </exception>
        public static int IndexOf<T>(this IEnumerable<T> source, Predicate<T> predicate)
        {
            if (predicate == null)
                throw new ArgumentNullException("predicate");

            // A null source returns -1, the same as no match, so callers cannot tell the two
            // apart.
            if (source != null)
            {
                int index = 0;
                foreach (var item in source)
                {
                    // Returns at the first match, e.g. elements a, b, b matched for b give 1;
                    // without a match an endless sequence never returns.
                    if (predicate(item))
                        return index;

                    index++;
                }
            }

            return -1;
        }

        /// <summary>
        /// Generates a sequence that contains one element.
        /// </summary>
        /// <typeparam name="T">The type of the sequence element.</typeparam>
        /// <param name="value">The single element of the resulting sequence.</param>
        /// <returns>
        /// The resulting sequence.
        /// </returns>
        public static IEnumerable<T> Sequence<T>(T value)
        {
            // The iterator yields the value captured at the call exactly once per enumeration, so
            // enumerating twice gives the same one-element sequence each time; a null value is
            // yielded as an element, not treated as empty.
            yield return value;
        }
    }
}
