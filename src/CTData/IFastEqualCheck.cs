/*
 * Extends IEquatable<T> with FastNotEqual, a separate inequality test against a T.
 */
using System;

namespace CTData {
  public interface IFastEqualCheck<T> : IEquatable<T> {
    bool FastNotEqual(T toval) ;
  }
}
