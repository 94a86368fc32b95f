/*
 * Declares a serializable two-level severity scale.
 */
using System;
using System.Diagnostics.Contracts;

namespace Garviro.CC {
  /// <summary>
  /// Values start at 1, so a default zero matches no member.
  /// </summary>
  [Serializable()]
  public enum TSeverity { Error = 1, Warning = 2 };
}
