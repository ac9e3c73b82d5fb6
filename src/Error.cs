namespace SOLBENIX
{
  /// <summary>
  /// A failure with a message and a short code naming where it was raised; its text is the
  /// message followed by the code, so callers can join it into their own messages.
  /// </summary>
  public class Error
  {
    public string message;
    public string code;

    public Error(string message, string code)
    {
      this.message = message;
      this.code = code;
    }

    public override string ToString()
    {
      return message + " (" + code + ")";
    }
  }

  /// <summary>
  /// The value of a promise that carries only completion; promises accept null for it.
  /// </summary>
  public class Unit
  {
    public static readonly Unit unit = new Unit();
  }

  public class Pair<A, B>
  {
    public A a;
    public B b;

    public Pair(A a, B b)
    {
      this.a = a;
      this.b = b;
    }
  }
}
