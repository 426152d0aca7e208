/// <summary>
/// Compares ints by value and uses each int as its own hash.
/// </summary>
public class IntEqualityComparer : System.Collections.Generic.IEqualityComparer<int> {
    public bool Equals(int x, int y) { return x == y; }
    public int GetHashCode(int x) { return x; }
}
