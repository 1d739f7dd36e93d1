using System.Collections.Generic;
using System.Threading;

namespace SmartClipboardBRIVERIA.Data
{
    /// <summary>
    /// A blocking queue between threads. en_queue answers the count after adding, or -1 when the
    /// queue is not open; de_queue waits while the queue is open and empty, and after close it
    /// answers -1 with the default value.
    /// </summary>
    public class MessageQueue<T>
    {
        private readonly Queue<T> _queue = new Queue<T>();
        private bool _isOpened;

        public void open()
        {
            lock (_queue)
            {
                _isOpened = true;
            }
        }

        public void close()
        {
            lock (_queue)
            {
                _isOpened = false;
                Monitor.PulseAll(_queue);
            }
        }

        public int en_queue(T item)
        {
            lock (_queue)
            {
                if (!_isOpened)
                    return -1;
                _queue.Enqueue(item);
                Monitor.Pulse(_queue);
                return _queue.Count;
            }
        }

        public int de_queue(out T item)
        {
            lock (_queue)
            {
                while (_isOpened && _queue.Count == 0)
                    Monitor.Wait(_queue);
                if (!_isOpened)
                {
                    item = default(T);
                    return -1;
                }
                item = _queue.Dequeue();
                return _queue.Count;
            }
        }

        public bool is_empty_i()
        {
            lock (_queue)
            {
                return _queue.Count == 0;
            }
        }
    }
}
