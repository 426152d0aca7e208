/*
 * Callback delegate shapes taking one Result or an array of Results.
 */
namespace Base
{	
	public delegate void ResultCallback<T>(Result<T> result);
	public delegate void ResultListCallback<T>(Result<T>[] result);
	public delegate void ResultCallback(Result result);
	public delegate void ResultListCallback(Result[] result);

}
