/*
 * Exercises ThreadSafeDictionary and the LinqHelper extensions only through their public calls.
 * Each test builds its own dictionary or list, makes a short run of writes and checks what
 * lookups, enumeration and Count report afterwards. The dictionary tests cover overwriting,
 * removal, growth from a capacity of one, and keys that share a slot after a removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Concurrency;
using DigitalRune.Linq;
using Xunit;

namespace Concurrency.Tests
{
  public class CollectionTests
  {
    #region ThreadSafeDictionary

    [Fact]
    public void DictionaryAddsSetsFindsAndRemoves()
    {
      ThreadSafeDictionary<string, int> dictionary = new ThreadSafeDictionary<string, int>(4);
      dictionary.Add("one", 1);
      dictionary.Set("two", 2);
      // Set on a key that Add already stored must overwrite it: the lookup below expects 11, not a
      // second entry.
      dictionary.Set("one", 11);
      int value;
      Assert.True(dictionary.TryGetValue("one", out value));
      Assert.Equal(11, value);

      dictionary.Remove("one");
      Assert.False(dictionary.TryGetValue("one", out value));
      Assert.True(dictionary.TryGetValue("two", out value));
      // Enumeration after Remove must yield only the surviving key, so a removed entry is not
      // visible through iteration either.
      Assert.Equal(new[] { "two" }, dictionary.Select(pair => pair.Key));
    }

    [Fact]
    public void DictionaryGrowsWhenFull()
    {
      // A capacity of 1 with five adds forces repeated growth. Every key must still be found
      // afterwards, and Count() over the enumeration must be exactly 5. A capacity of 0 is
      // rejected outright.
      ThreadSafeDictionary<int, string> dictionary = new ThreadSafeDictionary<int, string>(1);
      for (int n = 1; n <= 5; n++)
        dictionary.Add(n, n.ToString());
      for (int n = 1; n <= 5; n++)
      {
        string value;
        Assert.True(dictionary.TryGetValue(n, out value));
        Assert.Equal(n.ToString(), value);
      }
      Assert.Equal(5, dictionary.Count());
      Assert.Throws<ArgumentOutOfRangeException>(() => new ThreadSafeDictionary<int, int>(0));
    }

    [Fact]
    public void DictionaryKeepsOneEntryPerKeyPastRemovedSlots()
    {
      // keys 4 and 0 share the first slot of four; removing 4 leaves a removed slot before 0
      ThreadSafeDictionary<int, string> dictionary = new ThreadSafeDictionary<int, string>(4);
      dictionary.Add(4, "four");
      dictionary.Add(0, "zero");
      dictionary.Remove(4);
      dictionary.Set(0, "set");
      // Add on key 0, which already holds "set", is expected to replace the value. int.MinValue
      // must stay a separate key, and the sorted key list proves that only one entry for 0 remains
      // past the removed slot.
      dictionary.Add(0, "added");
      dictionary.Add(int.MinValue, "min");
      string value;
      Assert.True(dictionary.TryGetValue(0, out value));
      Assert.Equal("added", value);
      Assert.Equal(new[] { 0, int.MinValue }, dictionary.Select(pair => pair.Key).OrderByDescending(key => key));
    }

    #endregion

    #region LinqHelper

    [Fact]
    public void LinqHelpersVisitFindAndWrap()
    {
      List<int> visited = new List<int>();
      new[] { 3, 5, 8 }.ForEach(visited.Add);
      Assert.Equal(new[] { 3, 5, 8 }, visited);
      // IndexOf gives the position of the first match (8 sits at index 2) and -1 when nothing
      // matches.
      Assert.Equal(2, visited.IndexOf(n => n % 2 == 0));
      Assert.Equal(-1, visited.IndexOf(n => n > 10));
      Assert.Equal(new[] { "only" }, LinqHelper.Sequence("only"));
      // Because visited is a List<int>, this call binds to the instance method List<T>.ForEach
      // rather than the extension used on the array above.
      Assert.Throws<ArgumentNullException>(() => visited.ForEach(null));
    }

    #endregion
  }
}
