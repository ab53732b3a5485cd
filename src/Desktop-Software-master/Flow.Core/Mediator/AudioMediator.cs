/*
 * Routes messages between parts of Flow through one shared instance. Each Register call files a
 * callback together with the synchronization context current at that moment. NotifyColleagues
 * hands the argument to every callback filed for the message. Callbacks that have a context are
 * posted to it and run later; those registered without one run at once on the notifying thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Flow.Core.Mediator
{
    public enum Messages
    {
        EndpointListChanged,
        ResetButtonImage,
        /// <summary>
        /// The endpoint repository's handler casts this message's argument to bool.
        /// </summary>
        WindowVisibility
    }

    /// <summary>Hands a message to every colleague registered for it, on the thread that registered it.</summary>
    public sealed class AudioMediator
    {
        private static readonly AudioMediator _instance = new AudioMediator();

        /// <summary>
        /// For each message, the callbacks are kept in registration order; registering the same
        /// callback twice runs it twice.
        /// </summary>
        private readonly Dictionary<Messages, List<KeyValuePair<SynchronizationContext, Action<object>>>> mColleagues =
            new Dictionary<Messages, List<KeyValuePair<SynchronizationContext, Action<object>>>>();

        public static AudioMediator Instance
        {
            get
            {
                return _instance;
            }
        }

        #region Colleagues
        public void Register(Messages message, Action<object> callback)
        {
            lock (mColleagues)
            {
                if (!mColleagues.ContainsKey(message))
                {
                    mColleagues[message] = new List<KeyValuePair<SynchronizationContext, Action<object>>>();
                }
                // Current is null on threads without a context, such as pool threads; such an
                // entry then runs synchronously.
                mColleagues[message].Add(new KeyValuePair<SynchronizationContext, Action<object>>(SynchronizationContext.Current, callback));
            }
        }

        public void NotifyColleagues(Messages message, object args)
        {
            List<KeyValuePair<SynchronizationContext, Action<object>>> colleagues;
            lock (mColleagues)
            {
                if (!mColleagues.ContainsKey(message))
                {
                    return;
                }
                // Copied under the lock, so callbacks run outside it and may register or notify
                // without changing the list being walked.
                colleagues = new List<KeyValuePair<SynchronizationContext, Action<object>>>(mColleagues[message]);
            }
            foreach (var colleague in colleagues)
            {
                Action<object> callback = colleague.Value;
                if (colleague.Key != null)
                {
                    // Post returns at once; the same argument object is shared by every callback.
                    colleague.Key.Post(state => callback(args), null);
                }
                else
                {
                    callback(args);
                }
            }
        }
        #endregion
    }
}
