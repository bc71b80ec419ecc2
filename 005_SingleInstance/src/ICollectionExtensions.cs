/*
 * Adds null-tolerant emptiness checks for generic collections, treating null as empty, plus an
 * AddRange for non-generic lists that appends items one at a time in enumeration order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public static class ICollectionExtensions
{
    public static bool IsEmpty<T>(this ICollection<T> collection)
    {
        return collection == null || collection.Count <= 0;
    }

    public static bool IsNotEmpty<T>(this ICollection<T> collection)
    {
        return collection != null && collection.Count > 0;
    }

    public static void AddRange(this IList collection, IEnumerable items)
    {
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }
}
