/*
 * Keeps one process-wide stack of cleanup handlers and runs them when the application domain
 * unloads or the process exits. The static constructor creates the lock first and then the single
 * instance, whose private constructor subscribes one handler to both events. Callers register
 * through AddHandler on _ModuleUninitializer. Registering and running take the same lock, so
 * across threads they never overlap.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Collections;
using System.Security;
using System.Threading;
using System.Runtime.CompilerServices;

namespace ModuleLoading
{
    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Shared by AddHandler and SingletonDomainUnload; it must exist before any handler is
        /// registered, and the static constructor ensures this.
        /// </summary>
        static private Object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = this.SingletonDomainUnload;
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // The ref overload sets lockTaken only once the lock is actually held, so the
                // finally block releases it only if it was acquired.
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the handler in advance so it can run inside the constrained region
                // during unload without being compiled at that moment.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // Stack enumeration yields the most recently pushed handler first, so handlers run
                // in reverse order of registration. An exception from one handler ends the loop,
                // but the finally block still releases the lock.
                IEnumerator enumerator = this.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    ((EventHandler)enumerator.Current)(source, arguments);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is assigned before the instance so it already exists when anyone reaches
            // AddHandler through _ModuleUninitializer.
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }
    }
}
