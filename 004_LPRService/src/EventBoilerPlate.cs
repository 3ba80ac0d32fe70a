using System;
using System.Collections.Generic;
using System.Linq;


using Ralsavel.Internal.LibCommon;

namespace LPRService
{
    /// <summary>
    /// Very simple class which helps to manage event handlers
    /// </summary>
    /// <typeparam name="emitEventHandler"></typeparam>
    class EventBoilerPlate<emitEventHandler>
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The lock object comes from the owner, so handler changes can share a lock with the
        /// owner's other state.
        /// </summary>
        private readonly object _sync;
        private readonly List<emitEventHandler> _handlers = new List<emitEventHandler>();

        public EventBoilerPlate(object sync)
        {
            _sync = sync;
        }

        public void Add(emitEventHandler val)
        {
            log.Trace(LF.Func);

            lock (_sync)
            {
                // Each handler is kept at most once; a duplicate Add only logs a warning, so one
                // Remove fully unregisters it.
                if (!_handlers.Contains(val))
                {
                    _handlers.Add(val);
                }
                else
                {
                    log.Warn("Handler already registered");
                }
            }

        }

        public void Remove(emitEventHandler val)
        {
            log.Trace(LF.Func);
            
            lock (_sync)
            {
                if (_handlers.Contains(val))
                {
                    _handlers.Remove(val);
                }
                else
                {
                    log.Warn("No matching handler found to remove");
                }
            }
        }

        /// <summary>
        /// Prepare temporary copy of event handlers and use it for emit. 
        /// That helps minimise locking 
        /// </summary>
        /// <param name="a">lambda which invokes delegates</param>
        public void Use(Action<List<emitEventHandler>> a)
        {
            List<emitEventHandler> handlers;

            lock (_sync)
            {
                handlers = _handlers.ToList();
            }

            // Handlers run on a snapshot outside the lock; Add or Remove during the callback
            // affects only later Use calls.
            a(handlers);
        }

    }
}
