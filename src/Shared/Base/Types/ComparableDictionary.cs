/*
 * Dictionary whose equality is decided by the ContentEquals extension instead of by reference.
 */
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Base.Types;

public class ComparableDictionary : Dictionary<string, object> {
  public ComparableDictionary(Dictionary<string, object> dictionary) : base(dictionary) {
  }

  public override bool Equals(object obj) {
    if (obj == null) { return false; }
    return (obj is ComparableDictionary other) && Equals(other);
  }

  protected bool Equals(ComparableDictionary other) => other.ContentEquals(this);

  /// <summary>
  /// Uses Count as the hash, so dictionaries of equal size share one hash bucket. Adding or
  /// removing entries after insertion into a hash set changes it.
  /// </summary>
  public override int GetHashCode() {
    return Count;
  }
}
