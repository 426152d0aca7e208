/*
 * Always-empty IDataSource: Count is zero, any index yields null, and Changed subscriptions are
 * dropped.
 */
namespace System {
    public class EmptyDataSource : IDataSource {
        public event DataSourceChangedDelegate Changed {
            add {
            }
            remove {
            }
        }
        public int Count { get { return 0; } }
        public object this[int index] { get { return null; } }
    }
}
