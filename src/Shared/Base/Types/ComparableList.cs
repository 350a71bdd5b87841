/*
 * List of strings whose equality is decided by the ContentEquals extension instead of by
 * reference.
 */
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Base.Types;

public class ComparableList : List<string> {
  public ComparableList() {
  }

  public ComparableList(IEnumerable<string> list) : base(list) {
  }

  public override bool Equals(object obj) {
    if (obj == null) { return false; }
    return (obj is ComparableList other) && Equals(other);
  }

  protected bool Equals(ComparableList other) => other.ContentEquals(this);

  /// <summary>
  /// Count serves as the hash, so lists of equal length collide. Changing the list while it is a
  /// key changes the hash.
  /// </summary>
  public override int GetHashCode() {
    return Count;
  }
}
