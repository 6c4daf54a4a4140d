/*
 * Holds the latest list of health entries, per-key problem snapshots and a change flag. All of
 * them sit behind one lock, so callers on different threads can share the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DradaFen;

namespace Monitoring
{
    internal class ResultCache
    {
        private readonly object syncRoot = new object();
        private List<HealthEntry> results = new List<HealthEntry>();
        private DateTime lastUpdated = DateTime.MinValue;
        private Dictionary<string, (DateTime time, List<string> problems)> problemsByKey = new Dictionary<string, (DateTime, List<string>)>();

        public void Update(List<HealthEntry> entries, DateTime updatedAt)
        {
            lock (syncRoot)
            {
                // The caller's list is stored by reference, so later changes the caller makes to
                // it show up in GetResults.
                results = entries; lastUpdated = updatedAt;
            }
        }

        public List<HealthEntry> GetResults()
        {
            lock (syncRoot)
            {
                // Returns a shallow copy, so callers can enumerate without holding the lock; the
                // entries themselves are shared.
                return new List<HealthEntry>(results);
            }
        }

        public DateTime GetLastUpdated()
        {
            lock (syncRoot)
            {
                return lastUpdated;
            }
        }

        public void Store(string key, List<string> problems)
        {
            lock (syncRoot)
            {
                // Stamped with local time; a repeated key replaces its earlier snapshot.
                problemsByKey[key] = (DateTime.Now, problems);
            }
        }

        public void Remove(string key)
        {
            lock (syncRoot)
            {
                problemsByKey.Remove(key);
            }
        }

        private bool changed;

        public void MarkChanged()
        {
            lock (syncRoot)
            {
                changed = true;
            }
        }

        public bool TakeChanged()
        {
            // Testing and clearing happen under one lock, so after a MarkChanged call only one
            // caller receives true.
            lock (syncRoot)
            {
                if (!changed) return false;
                changed = false;
                return true;
            }
        }

        public (bool exists, DateTime time, List<string> problems) Lookup(string key)
        {
            lock (syncRoot)
            {
                if (problemsByKey.TryGetValue(key, out var entry))
                {
                    return (true, entry.time, entry.problems);
                }
                // A missing key yields false, DateTime.MinValue and a new empty list, so callers
                // never receive a null list.
                return (false, default(DateTime), new List<string>());
            }
        }
    }
}
