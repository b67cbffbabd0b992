using System;
using System.Collections.Generic;

namespace StrongholdEuropeDE.Runtime
{
    /// <summary>
    /// Dialogs waiting for the game's single confirmation popup, in order, with at most one of
    /// them active (on screen). A non-null key names a decision: while a dialog with that key is
    /// pending or active, another one with the same key is not queued. Callers hold their own lock.
    /// </summary>
    internal sealed class DiplomacyDialogQueue<T> where T : class
    {
        /// <summary>
        /// Routine notices beyond this many pending ones are dropped, so a burst of them cannot
        /// grow the queue without bound.
        /// </summary>
        private const int RoutineLimit = 16;

        private readonly LinkedList<Entry> _pending = new LinkedList<Entry>();
        private Entry _active;

        /// <summary>
        /// The dialog on screen, or null.
        /// </summary>
        internal T Active
        {
            get { return _active == null ? null : _active.Dialog; }
        }

        /// <summary>
        /// Queues a consequential dialog. Returns false when its key is already pending or active.
        /// </summary>
        internal bool Enqueue(string key, T dialog)
        {
            if (ContainsKey(key)) return false;
            _pending.AddLast(new Entry(key, dialog, false));
            return true;
        }

        /// <summary>
        /// Queues a routine notice. Returns false when the same notice is already pending or
        /// active, or when the routine limit is reached.
        /// </summary>
        internal bool EnqueueRoutine(string key, T dialog)
        {
            if (ContainsKey(key)) return false;
            int routine = 0;
            foreach (Entry entry in _pending)
                if (entry.Routine) routine++;
            if (routine >= RoutineLimit) return false;
            _pending.AddLast(new Entry(key, dialog, true));
            return true;
        }

        /// <summary>
        /// Removes the pending dialogs with this key. The active dialog stays.
        /// </summary>
        internal void CancelPending(string key)
        {
            if (key == null) return;
            LinkedListNode<Entry> node = _pending.First;
            while (node != null)
            {
                LinkedListNode<Entry> next = node.Next;
                if (string.Equals(node.Value.Key, key, StringComparison.Ordinal)) _pending.Remove(node);
                node = next;
            }
        }

        /// <summary>
        /// Makes the first pending dialog active and returns it; null when none is pending. While
        /// a dialog is active it is returned again.
        /// </summary>
        internal T BeginNext()
        {
            if (_active == null && _pending.Count > 0)
            {
                _active = _pending.First.Value;
                _pending.RemoveFirst();
            }
            return Active;
        }

        /// <summary>
        /// The dialog is done: it leaves the active place, or the queue if it was still pending.
        /// </summary>
        internal void Complete(T dialog)
        {
            if (_active != null && ReferenceEquals(_active.Dialog, dialog))
            {
                _active = null;
                return;
            }
            LinkedListNode<Entry> node = _pending.First;
            while (node != null && !ReferenceEquals(node.Value.Dialog, dialog)) node = node.Next;
            if (node != null) _pending.Remove(node);
        }

        /// <summary>
        /// Puts the active dialog back at the head of the queue, to be shown again first.
        /// </summary>
        internal void DeferActive()
        {
            if (_active == null) return;
            _pending.AddFirst(_active);
            _active = null;
        }

        internal bool ContainsKey(string key)
        {
            if (key == null) return false;
            if (_active != null && string.Equals(_active.Key, key, StringComparison.Ordinal)) return true;
            foreach (Entry entry in _pending)
                if (string.Equals(entry.Key, key, StringComparison.Ordinal)) return true;
            return false;
        }

        internal void Clear()
        {
            _pending.Clear();
            _active = null;
        }

        private sealed class Entry
        {
            internal readonly string Key;
            internal readonly T Dialog;
            internal readonly bool Routine;

            internal Entry(string key, T dialog, bool routine)
            {
                Key = key;
                Dialog = dialog;
                Routine = routine;
            }
        }
    }
}
