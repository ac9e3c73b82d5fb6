using UnityEngine;

namespace SOLBENIX.JSON
{
  /// <summary>
  /// The kinds of JSON value a reader can meet, with int and float kept as separate cases.
  /// </summary>
  public enum JSONType
  {
    intNum, // int
    floatNum, // float
    boolean, // boolean
    str, // string
    array, // array
    obj // object
  };
}
