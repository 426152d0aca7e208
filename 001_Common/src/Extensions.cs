/*
 * Forget lets callers discard a Task without awaiting it; both overloads do nothing.
 */
using System.Threading.Tasks;

public static class Extensions {
    public static void Forget(this Task task) {
        // no-op
    }
    public static void Forget<T>(this Task<T> task) {
        // no-op
    }
}
