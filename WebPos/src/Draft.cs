/*
 * Mutable working copy of a ticket for one user and tenant, with its base version, dirty flag and
 * last-touch UTC time.
 */
using System;

namespace WebPos
{
    // Taslak: bir adisyonun çalışma kopyası.
    public class Draft
    {
        public string Id = "";
        public string Tenant = "";
        public long UserId;
        public Ticket T;
        public int BaseVersion;
        public bool Dirty;
        public DateTime Touched = DateTime.UtcNow;
    }
}
