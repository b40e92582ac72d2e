/*
 * Wraps one routing queue with a Running flag that decides whether Records reads the queue live or
 * returns LastRecords, which stays empty until something assigns it.
 */
using System;
using System.Collections.Generic;
using RenraVik.Pdf;

namespace RenraVik.App
{
    internal sealed class RoutingSession
    {
        public RoutingSession(RoutingQueue queue)
        {
            Queue = queue;
            Running = true;
            LastRecords = Array.Empty<RoutingRecord>();
        }

        internal RoutingQueue Queue { get; }
        internal bool Running { get; set; }

        // What Records reads once the session is stopped.
        internal IReadOnlyList<RoutingRecord> LastRecords { get; set; }

        /// <summary>
        /// Every read while running calls Queue.Snapshot again.
        /// </summary>
        internal IReadOnlyList<RoutingRecord> Records => Running ? Queue.Snapshot() : LastRecords;

        public override string ToString()
            => Queue.Definition.Name + (Running ? " · " + Queue.Status : " · stopped");
    }
}
