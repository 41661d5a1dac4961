/*
 * Queues actions from any thread and runs them when Revit fires the external event. Enqueue adds
 * under a lock and raises externalEvent if it is set. Execute drains the queue.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;

namespace Licensing
{
    class ActionDispatcher : IExternalEventHandler
    {
        public void Enqueue(Action<UIApplication> q)
        {
            lock (_queue)
                _queue.Enqueue(q);
            externalEvent?.Raise();
        }

        public void Execute(UIApplication app)
        {
            while (true)
            {
                Action<UIApplication> q;
                lock (_queue)
                {
                    if (_queue.Count == 0) break;
                    q = _queue.Dequeue();
                }
                // The action runs outside the lock so other threads can keep enqueuing. Anything
                // queued before the queue empties runs in this same pass.
                q(app);
            }
        }

        private readonly Queue<Action<UIApplication>> _queue =
            new Queue<Action<UIApplication>>();

        public ExternalEvent externalEvent;
        public string GetName() { return Localization.UiStrings.Kp(); }
    }
}
