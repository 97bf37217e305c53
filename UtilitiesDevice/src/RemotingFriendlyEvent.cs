using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Utilities.Device
{
    /// <summary>
    /// This class provides a replacement for the standard C# event type.
    /// It's specially useful when you have a publicher and subscriber hosted in different processes.
    /// For example a gui and a device service running in different standard processes.
    /// </summary>
    /// <typeparam name="T">EventArgs type</typeparam>
    public class RemotingFriendlyEvent<T> : MarshalByRefObject
    {
        /// <summary>
        /// Guards both the invocation list and the pending-removal list, which may be touched from
        /// several threads.
        /// </summary>
        private object syncLock = new object();
        /// <summary>
        /// Handlers whose remote target was unreachable. They are removed at the start of the next
        /// Signal, not when the call fails.
        /// </summary>
        private List<EventHandler<T>> delegatesToRemove = new List<EventHandler<T>>();

        private event EventHandler<T> InternalEvent;

        /// <summary>
        /// Register a new handler to the event
        /// </summary>
        /// <param name="handler">The handler to be invoked for this event.</param>
        public void Register(EventHandler<T> handler)
        {
            lock (this.syncLock)
            {
                this.InternalEvent += handler;
            }
        }

        /// <summary>
        /// Removes a registered handler from the event
        /// </summary>
        /// <param name="handler">The handler to no longer be invoked when this event happens.</param>
        public void Unregister(EventHandler<T> handler)
        {
            lock (this.syncLock)
            {
                this.InternalEvent -= handler;
            }
        }

        /// <summary>
        /// Signals the event
        /// </summary>
        /// <param name="sender">The object that is notifying about the event.</param>
        /// <param name="eventArgs">The event arguments for the event.</param>
        /// <param name="dispatchAsynchronously">Indicate if the event must be dispatched in a separated thread.</param>
        public void Signal(object sender, T eventArgs, bool dispatchAsynchronously = false)
        {
            var delegates = new Delegate[] { };
            lock (this.syncLock)
            {
                // Pending removals are applied only while the event has subscribers. With none,
                // the list keeps its entries until a later Signal.
                if (this.InternalEvent != null)
                {
                    // Clean up invocation list
                    foreach (var del in this.delegatesToRemove)
                    {
                        this.InternalEvent -= del;
                    }

                    this.delegatesToRemove.Clear();
                    if (this.InternalEvent != null)
                    {
                        // The snapshot is taken under the lock and invoked outside it. A slow or
                        // remote handler then does not block Register, Unregister or other
                        // signals, and changes made during dispatch apply from the next Signal.
                        delegates = this.InternalEvent.GetInvocationList();
                    }
                }
            }

            foreach (var del in delegates)
            {
                if (dispatchAsynchronously)
                {
                    // Each handler runs on its own pool task, so order is not kept. Exceptions
                    // other than RemotingException are not seen by the caller.
                    Task.Run(() => this.DispatchDelegate(del, sender, eventArgs));
                }
                else
                {
                    // When dispatching synchronously, a non-remoting exception from one handler
                    // propagates and stops the remaining handlers.
                    this.DispatchDelegate(del, sender, eventArgs);
                }
            }
        }

        /// <summary>
        /// This method is overriden to control the remote object lifetime (see: http://msdn.microsoft.com/en-us/library/ms973858.aspx)
        /// </summary>
        /// <returns>null to indicate infnite lifetime, should not be able to be reclaimed by Garbage Collector</returns>
        public override object InitializeLifetimeService()
        {
            // Return null to indicate infinite lifetime, and avoid this object
            // to be reclaimed by garbage collector.
            return null;
        }

        private void DispatchDelegate(Delegate del, object sender, T eventArgs)
        {
            EventHandler<T> handler = null;
            try
            {
                // Locking on the delegate serialises concurrent calls to the same handler, for
                // example when several asynchronous signals overlap.
                lock (del)
                {
                    handler = (EventHandler<T>)del;
                    handler(sender, eventArgs);
                }
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                // Avoid keeping a reference to the remote object if it's no longer reachable.
                // The remote client is gone so the associated event handlers will not
                // be needed anything. However, when a remote client is no longer reachable,
                // doesn't necessary mean that the event handlers should be no longer considered.
                // By keeping a separated list of handlers to be removed gives the client
                // code an opportunity for reconnecting by example and not get their
                // event handlers lost.
                // The handlers that once marked for removal will be removed upon the next
                // call of the Signal method.
                lock (this.syncLock)
                {
                    // The handler is assigned before the call, so here it is the delegate that
                    // failed.
                    this.delegatesToRemove.Add(handler);
                }
            }
        }
    }
}
