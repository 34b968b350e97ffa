/*
 * Holds a user's ticket state as public mutable fields, with no behaviour of its own.
 */
using System;

namespace WebPos
{
    public class Draft
    {
        public string Id = "";
        public string Tenant = "";
        public long UserId;
        public Ticket T;
        public int BaseVersion;
        public bool Dirty;
        public bool MutfakYok;
        /// <summary>
        /// Starts as the UTC time the object is created; nothing in this class updates it later.
        /// </summary>
        public DateTime Touched = DateTime.UtcNow;
    }
}
