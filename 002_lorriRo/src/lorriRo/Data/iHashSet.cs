/*
 * Wraps a Dictionary<T, bool> whose keys form the set and whose values are always true, and adds
 * enumeration, copying and set equality on top of it. Add reports whether the key was already
 * present, which is the reverse sense of HashSet<T>.Add. The silentlyIgnoreNothing flag, passed
 * from the constructors through AddRange to Add, makes null keys be skipped instead of reaching
 * the dictionary, which throws ArgumentNullException for them. Contains and Remove answer false
 * for null without consulting the dictionary.
 */
namespace lorriRo.Data
{
  using System;
  using System.Collections;
  using System.Collections.Generic;


  /// <summary>
  /// A hash set which also allows iteration over the
  /// added items.
  /// </summary>
  /// <typeparam name="T">The type of elements</typeparam>
  public class iHashSet<T>: IEnumerable<T>
  {
    // ********************************************************************
    private Dictionary<T, bool> set;


    // ********************************************************************
    public iHashSet()
    {
      set = new Dictionary<T, bool>();
    }


    // ********************************************************************
    public iHashSet(IEnumerable<T> coll): this(coll, false)
    {
    }


    // ********************************************************************
    public iHashSet(IEnumerable<T> coll, bool silentlyIgnoreNothing): this()
    {
      // The one-argument constructor passes false here, so a null element in coll throws.
      AddRange(coll, silentlyIgnoreNothing);
    }


    // ********************************************************************
    public bool Contains(T key)
    {
      if (key == null) return false;
      return set.ContainsKey(key);
    }


    // ********************************************************************
    public int Count
    {
      get
      {
        return set.Count;
      }
    }


    // ********************************************************************
    public void Clear()
    {
      set.Clear();
    }


    // ******************************************************************** 
    public bool Add(T key, bool silentlyIgnoreNothing)
    {
      // Returns true for a duplicate and false for a new key: on an empty set, Add(5, false) gives
      // false and a second Add(5, false) gives true. With the flag false, a null key goes straight
      // to ContainsKey.
      if (silentlyIgnoreNothing)
      {
        if (key == null) return false;
      }      
      if (set.ContainsKey(key)) return true;

      set.Add(key, true);
      return false;
    }
    

    // ******************************************************************** 
    public bool Add(T key)
    {
      if (set.ContainsKey(key)) return true;
      set.Add(key, true);
      return false;
    }


    // ******************************************************************** 
    public void AddRange(IEnumerable<T> keys)
    {
      AddRange(keys, false);
    }


    // ******************************************************************** 
    public void AddRange(IEnumerable<T> keys, bool silentlyIgnoreNothing)
    {
      foreach (T key in keys)
      {
        Add(key, silentlyIgnoreNothing);
      }
    }


    // ********************************************************************
    public bool Remove(T key)
    {
      if (key == null) return false;
      return set.Remove(key);
    }


    // ******************************************************************** 
    public bool IntersectsWith(iHashSet<T> b)
    {
      // Stops at the first key of this set that is found in b's dictionary; an empty set on either
      // side gives false.
      foreach (KeyValuePair<T, bool> a in set)
      {
        if (b.set.ContainsKey(a.Key))
        {
          return true;
        }
      }
      return false;
    }


    // ******************************************************************** 
    public T[] ToArray()
    {
      // Both ToArray and ToList follow the dictionary's key enumeration order, which is not
      // sorted.
      T[] output = new T[set.Count];
      set.Keys.CopyTo(output, 0);
      return output;
    }


    // ********************************************************************
    public List<T> ToList()
    {
      List<T> output = new List<T>();
      foreach (KeyValuePair<T, bool> x in set)
      {
        output.Add(x.Key);
      }
      return output;
    }
    

    // ******************************************************************** 
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (obj is iHashSet<T>)
      {
        // Because keys are unique, equal counts plus every key of this set being found in the
        // other mean the two sets hold the same keys.
        if (set.Count != ((iHashSet<T>)obj).set.Count)
        {
          return false;
        }
        foreach (KeyValuePair<T, bool> x in set)
        {
          if (!((iHashSet<T>)obj).set.ContainsKey(x.Key))
          {
            return false;
          }
        }
        return true;
      }
      return false;
    }


    // ******************************************************************** 
    public override int GetHashCode()
    {
      // XOR does not depend on order, so equal sets hash equally whatever their insertion order;
      // keys hashing to 6 and 3 give 6 ^ 3 = 5, and an empty set gives 0.
      int output = 0;
      foreach (KeyValuePair<T, bool> x in set)
      {
        output ^= x.Key.GetHashCode();
      }
      return output;
    }


    // ******************************************************************** 
    public static bool operator ==(iHashSet<T> a, iHashSet<T> b)
    {
      // Two null references are equal, and a null left side against a set is unequal; otherwise
      // Equals decides, and it returns false for a null right side.
      if (ReferenceEquals(a, null)) return ReferenceEquals(b, null);
      return a.Equals(b);
    }
    

    // ******************************************************************** 
    public static bool operator !=(iHashSet<T> a, iHashSet<T> b)
    {
      if (ReferenceEquals(a, null)) return !ReferenceEquals(b, null);
      return !a.Equals(b);
    }
    

    // ******************************************************************** 
    public IEnumerator<T> GetEnumerator()
    {
      // Enumerates the dictionary's keys live, so adding or removing keys during a foreach makes
      // the enumerator throw InvalidOperationException.
      return set.Keys.GetEnumerator();
    }
    

    // ******************************************************************** 
    public IEnumerator GetNonGenericEnumerator()
    {
      return set.Keys.GetEnumerator();
    }

    #region IEnumerable Members

    // ********************************************************************
    IEnumerator IEnumerable.GetEnumerator()
    {
      // The non-generic path delegates to GetNonGenericEnumerator and gives the same key sequence
      // as the generic one.
      return GetNonGenericEnumerator();
    }

    #endregion
  }
}
