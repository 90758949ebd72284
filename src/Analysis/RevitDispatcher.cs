/*
 * Runs work inside Revit's API context on behalf of other threads, and lists MEP curves reachable
 * from an element through its connectors. Callers put a DispatchRequest on a shared concurrent
 * queue and raise one ExternalEvent. When Revit calls Execute, it drains the queue, runs each
 * request's Work and signals that request's Completed event. SendWithTimeout blocks the caller
 * until that signal or a timeout, while PostAction returns at once and discards the result.
 * EnsureExternalEvent must run first, and Shutdown fails anything still queued and drops the
 * event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Analysis
{
    internal static partial class CommandDispatch
    {
        /// <summary>
        /// Yields MEP curves linked to element, either directly through a connector or through one
        /// family instance in between; the family instance itself is never yielded. It is lazy, so
        /// nothing runs until enumeration, and each curve appears at most once.
        /// </summary>
        public static IEnumerable<Element> ConnectedElements(Element element)
        {
            // Seeding the set with the start element's id stops it from being yielded back when a
            // neighbour's connector refers to it.
            HashSet<long> visitedIds = new HashSet<long> { element.Id.Value };
            foreach (Connector connector in EnumerateConnectors(element))
            {
                ConnectorSet references;
                // A connector whose IsConnected or AllRefs throws is skipped, and the walk
                // continues with the next connector.
                try
                {
                    if (!connector.IsConnected)
                    {
                        continue;
                    }
                    references = connector.AllRefs;
                }
                catch
                {
                    continue;
                }
                foreach (object reference in references)
                {
                    Element owner = ((Connector)reference).Owner;
                    // Add returns false for an id already seen, so duplicates are skipped. An
                    // owner of any other type is still recorded here, even though it is not
                    // yielded.
                    if (owner == null || !visitedIds.Add(owner.Id.Value))
                    {
                        continue;
                    }
                    if (owner is MEPCurve)
                    {
                        yield return owner;
                    }
                    else if (owner is FamilyInstance)
                    {
                        // Only one level is followed: curves on the fitting's other connectors are
                        // yielded, but a further fitting reached from it is neither yielded nor
                        // expanded.
                        foreach (Connector ownerConnector in EnumerateConnectors(owner))
                        {
                            ConnectorSet nestedReferences;
                            try
                            {
                                if (!ownerConnector.IsConnected)
                                {
                                    continue;
                                }
                                nestedReferences = ownerConnector.AllRefs;
                            }
                            catch
                            {
                                continue;
                            }
                            foreach (object nestedReference in nestedReferences)
                            {
                                Element nestedOwner = ((Connector)nestedReference).Owner;
                                // A null or non-curve owner fails the type test and is skipped
                                // without being marked as visited.
                                if (!(nestedOwner is MEPCurve) || !visitedIds.Add(nestedOwner.Id.Value))
                                {
                                    continue;
                                }
                                yield return nestedOwner;
                            }
                        }
                    }
                }
            }
        }
    }

    internal sealed class RevitDispatcher : IExternalEventHandler
    {
        /// <summary>
        /// The queue limit. SendWithTimeout refuses a new request once 8 are waiting, while
        /// PostAction does not check the limit.
        /// </summary>
        private const int MaxPendingRequests = 8;

        private readonly ConcurrentQueue<DispatchRequest> pendingRequests = new ConcurrentQueue<DispatchRequest>();

        /// <summary>
        /// Null until EnsureExternalEvent runs, and null again after Shutdown. While it is null,
        /// PostAction ignores calls and SendWithTimeout throws.
        /// </summary>
        private ExternalEvent externalEvent;

        public void EnsureExternalEvent()
        {
            if (externalEvent == null)
            {
                externalEvent = ExternalEvent.Create(this);
            }
        }

        public void FailPendingRequests()
        {
            // Each waiting SendWithTimeout caller is woken and then throws this error, because
            // Error is checked after the wait returns.
            while (pendingRequests.TryDequeue(out DispatchRequest request))
            {
                request.Cancelled = true;
                request.Error = new InvalidOperationException(Resources.Strings.Cqp());
                request.Completed.Set();
            }
        }

        public void Shutdown()
        {
            FailPendingRequests();
            try
            {
                externalEvent?.Dispose();
            }
            catch
            {
            }
            // Clearing the field makes later posts no-ops and later sends throw. Dispose errors
            // are swallowed, so shutdown always reaches this line.
            externalEvent = null;
        }

        public void PostAction(string label, Action<UIApplication> action)
        {
            // Silently drops the action if no event exists or the action is null.
            if (!(externalEvent is ExternalEvent currentEvent))
            {
                return;
            }
            if (action == null)
            {
                return;
            }
            pendingRequests.Enqueue(new DispatchRequest
            {
                Label = label,
                Work = delegate(DispatchContext context)
                {
                    action(context.application);
                    return (object)null;
                },
            });
            // A failed Raise is swallowed. The request stays queued and runs during whatever
            // Execute a later raise triggers.
            try
            {
                currentEvent.Raise();
            }
            catch
            {
            }
        }

        public object SendWithTimeout(string label, Func<DispatchContext, object> work, int timeoutMilliseconds)
        {
            // Reads the field once, so a concurrent Shutdown cannot null it between the check and
            // the Raise.
            ExternalEvent currentEvent = externalEvent;
            if (currentEvent == null)
            {
                throw new InvalidOperationException(Resources.Strings.Cqp());
            }
            if (pendingRequests.Count >= 8)
            {
                throw new AssistantException(Resources.Strings.cfH() + pendingRequests.Count.ToString() + Resources.Strings.cfh());
            }
            DispatchRequest request = new DispatchRequest
            {
                Label = label,
                Work = work,
            };
            pendingRequests.Enqueue(request);
            // When Revit denies the raise, the request is still in the queue. Marking it cancelled
            // makes Execute skip it and only signal it.
            if (currentEvent.Raise() == ExternalEventRequest.Denied)
            {
                request.Cancelled = true;
                throw new AssistantException(Resources.Strings.cfI());
            }
            // On timeout the request is only flagged: if Work has already started it runs to the
            // end, though Work can poll DispatchContext.IsCancelled to stop early. The message
            // shows whole seconds, so 2500 ms reads as 2.
            if (!request.Completed.Wait(timeoutMilliseconds))
            {
                request.Cancelled = true;
                throw new AssistantException(Resources.Strings.cfi() + (timeoutMilliseconds / 1000).ToString() + Resources.Strings.cfJ());
            }
            if (request.Error != null)
            {
                throw request.Error;
            }
            return request.Result;
        }

        public void Execute(UIApplication application)
        {
            // Drains until the queue is empty, so requests enqueued while earlier ones run are
            // handled in the same call.
            while (pendingRequests.TryDequeue(out DispatchRequest request))
            {
                if (request.Cancelled)
                {
                    request.Completed.Set();
                    continue;
                }
                try
                {
                    request.Result = request.Work(new DispatchContext { application = application, request = request });
                }
                catch (Exception ex)
                {
                    request.Error = ex;
                }
                finally
                {
                    // Signalled in finally so the waiting sender wakes whether Work returned or
                    // threw.
                    request.Completed.Set();
                }
            }
        }

        public string GetName() => Resources.Strings.cfj();

        internal sealed class DispatchContext
        {
            public UIApplication application;

            public DispatchRequest request;

            /// <summary>
            /// Lets Work check whether its sender has already timed out or been refused.
            /// </summary>
            public bool IsCancelled() => request.Cancelled;
        }

        internal sealed class DispatchRequest
        {
            public string Label;

            public Func<DispatchContext, object> Work;

            public object Result;

            public Exception Error;

            /// <summary>
            /// Volatile because the sending thread writes it and Revit's thread reads it in
            /// Execute.
            /// </summary>
            public volatile bool Cancelled;

            /// <summary>
            /// Starts unset and is set by whichever of Execute or FailPendingRequests dequeues the
            /// request.
            /// </summary>
            public readonly ManualResetEventSlim Completed = new ManualResetEventSlim(false);
        }
    }

    internal sealed class AssistantException : Exception
    {
        public AssistantException(string message)
            : base(message)
        {
        }
    }
}
