/*
 * Offers a typed front end over CacheManager. Push turns an item into bytes with the registered
 * serialiser and appends it. Pull reads batches, turns them back into items and acknowledges them.
 * Both lock on the queue instance, so one queue object runs its disk operations one at a time. Log
 * forwards messages to static events and does nothing when none are subscribed.
 */
using System.Diagnostics;
using DiskQueue.Entity;

namespace DiskQueue
{
    /// <summary>
    /// 默认DiskQueue 允许时任意对象， 通过指定序列化和反序列后的方法提供传输实行， 提供线程安全的队列操作
    /// </summary>
    public class DiskQueue<T>
    {
        public delegate byte[] ToByts(T t);
        public delegate T ToObj(byte[] byts);

        /// <summary>
        /// Registering twice chains both handlers, and invoking a multicast delegate yields only
        /// the last handler's result.
        /// </summary>
        public event ToByts OnSeria;

        public event ToObj OnDeseria;
        string name;

        private CacheManager manager = new CacheManager();

        /// <summary>
        /// The queue's files live in "cache/&lt;name&gt;" relative to the working directory.
        /// </summary>
        public DiskQueue(string name)
        {
            this.name = name;

            Config cfg = new Config();
            cfg.CachePath = name;
            manager.initCache(cfg);
        }

        public void RegistObjType(ToByts toByts, ToObj toObj)
        {
            OnSeria += toByts;
            OnDeseria += toObj;
        }


        /// <summary>
        /// 压入队列
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool Push(T data)
        {
            if (OnSeria == null)
            {
                Log.Error("queue " + name + "  ：seria method is not init!");
                return false;
            }
            try
            {
                // Serialisation runs outside the lock, so only the file append is serialised. A
                // throw from either step is logged and reported as false.
                var byts = OnSeria(data);
                lock (this)
                {
                    return manager.InsertData(new CachedMessage(byts));
                }
            }
            catch (Exception e)
            {
                Log.Error($"queue {name} : insert data error , exception: {e}");
                return false;
            }
        }

        /// <summary>
        /// 拉取队列中数据
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        public List<T> Pull(int count)
        {
            List<CachedMessage> msgs;
            List<T> ret = new List<T>();
            if (OnDeseria == null)
            {
                Log.Error("queue " + name + "  ：deseria method is not init!");
                return ret;
            }
            // The read and its acknowledgement share one lock, so no other Pull reads the batch again.
            lock (this)
            {
                msgs = manager.GetCacheData(count);
                if (msgs.Count == 0)
                {
                    return ret;
                }
                // A batch is acknowledged only after it is deserialised, so a throwing deserialiser
                // leaves it in the queue.
                msgs.ForEach(
                    msg =>
                    {
                        // Records with an empty payload are still acknowledged but yield no item.
                        if (msg.Len > 0)
                        {
                            ret.Add(OnDeseria(msg.Contents));
                        }
                    }
                );
                // 处完一次批量数据设置成功
                manager.SetSuccess(msgs);
            }

            // 如果读完一次批量数据不足批量数量， 继续读取， 直至批量数据处理完
            if (ret.Count < count)
            {
                // Each round asks only for the shortfall. For example, count 10 with a first batch
                // of 6 asks for 4 more. Recursion ends at the first empty batch, which can be one
                // that only closed out a finished segment.
                ret.AddRange(Pull(count - ret.Count));
            }
            return ret;
        }
    }


    /// <summary>
    /// Static events let the host route logs; with no subscribers every call is silent.
    /// </summary>
    public class Log
    {
        public delegate void LogInfoHander(object msg);
        public delegate void LogErrorHander(object msg);

        public delegate void LogDebugHander(object msg);

        public static event LogInfoHander? OnInfo;
        public static event LogErrorHander? OnError;
        public static event LogDebugHander? OnDebug;

        public static void Info(string msg)
        {
            OnInfo?.Invoke(msg);
        }
        public static void Debug(string msg)
        {
            OnDebug?.Invoke(msg);
        }

        public static void Error(string msg)
        {
            OnError?.Invoke(msg);
        }
    }
}
