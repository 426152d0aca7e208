/*
 * Implements an unbounded multi-producer, multi-consumer FIFO queue without locks, as a singly
 * linked list that always starts with a dummy node. Enqueue links a new node after the last one
 * with compare-and-swap, then tries to move `tail` to it. Dequeue moves `head` forward one node
 * and returns that node's item, and the node becomes the new dummy. Either operation helps move a
 * lagging `tail` forward, so no thread has to wait for a stalled one.
 */
using System.Threading;

namespace Base {
  internal class SingleLinkNode<T> {
    public SingleLinkNode<T> Next;
    public T Item;
  }
  internal static class SyncMethods {
    /// <summary>
    /// Compares by reference, so it reports success only when location held exactly comparand and
    /// was replaced.
    /// </summary>
    public static bool CAS<T>(ref T location, T comparand, T newValue) where T : class {
      return comparand == Interlocked.CompareExchange(ref location, newValue, comparand);
    }
  }

  public class LockFreeQueue<T> {
    private SingleLinkNode<T> head;
    private SingleLinkNode<T> tail;

    public LockFreeQueue() {
      head = new SingleLinkNode<T>();
      tail = head;
    }

    public void Enqueue(T item) {
      SingleLinkNode<T> oldTail = null;
      SingleLinkNode<T> oldTailNext;

      SingleLinkNode<T> newNode = new SingleLinkNode<T>();
      newNode.Item = item;

      bool newNodeWasAdded = false;
      while (!newNodeWasAdded) {
        oldTail = tail;
        oldTailNext = oldTail.Next;

        // Only acts if tail has not moved since it was read. Otherwise the snapshot is stale and
        // the loop reads it again.
        if (tail == oldTail) {
          if (oldTailNext == null)
            newNodeWasAdded = SyncMethods.CAS(ref tail.Next, null, newNode);
          else
            SyncMethods.CAS(ref tail, oldTail, oldTailNext);
        }
      }
      // Failure is harmless: it means another thread has already moved tail past this node.
      SyncMethods.CAS(ref tail, oldTail, newNode);
    }

    public bool Dequeue(out T item) {
      item = default(T);
      SingleLinkNode<T> oldHead = null;

      bool haveAdvancedHead = false;
      while (!haveAdvancedHead) {
        oldHead = head;
        SingleLinkNode<T> oldTail = tail;
        SingleLinkNode<T> oldHeadNext = oldHead.Next;

        if (oldHead == head) {
          // When head and tail are the same node with nothing after it, the queue is empty. If a
          // node does follow, tail is lagging and is pushed forward first.
          if (oldHead == oldTail) {
            if (oldHeadNext == null)
              return false;
            SyncMethods.CAS(ref tail, oldTail, oldHeadNext);
          } else {
            // The item is read before the CAS because, once head moves, another thread may dequeue
            // past this node.
            item = oldHeadNext.Item;
            haveAdvancedHead = SyncMethods.CAS(ref head, oldHead, oldHeadNext);
          }
        }
      }
      return true;
    }

    /// <summary>
    /// On an empty queue it returns default(T), which cannot be told apart from a stored default
    /// value; use the out overload to tell.
    /// </summary>
    public T Dequeue() {
      T ret;
      Dequeue(out ret);
      return ret;
    }
  }
}
