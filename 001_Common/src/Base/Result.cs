namespace Base {
  /// <summary>The outcome of an operation, handed to a ResultCallback.</summary>
  public class Result {
  }

  /// <summary>The outcome of an operation with a value, handed to a ResultCallback&lt;T&gt;.</summary>
  public class Result<T> : Result {
  }
}
