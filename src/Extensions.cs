using System;
using System.Collections.Generic;

namespace SOLBENIX
{
  public static class Extensions
  {
    /// <summary>
    /// The value under key, or an error when the key is missing.
    /// </summary>
    public static Result<V, Error> Get<K, V>(this Dictionary<K, V> dict, K key)
    {
      V val;
      if (dict.TryGetValue(key, out val)) {
        return Result<V, Error>.Ok(val);
      }
      return Result<V, Error>.Err(new Error("Key " + key + " not found", "EXT-1"));
    }

    /// <summary>
    /// The target, or an error when it is gone or of another type.
    /// </summary>
    public static Result<T, Error> Get<T>(this WeakReference weak)
    {
      var target = weak.Target;
      if (target is T) {
        return Result<T, Error>.Ok((T)target);
      }
      return Result<T, Error>.Err(new Error("Weak reference target is gone or not a " + typeof(T).Name, "EXT-2"));
    }
  }
}
