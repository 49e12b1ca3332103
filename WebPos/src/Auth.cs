/*
 * Session holds a signed-in user's tenant, role, permission names and expiry. Can allows
 * everything for admins and otherwise checks Perms. Need turns a refusal into a PosError with
 * status 403 and a message naming the user and the action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace WebPos {
    public class Session {
        public TenantDb T;
        public long UserId, RoleId;
        public string UserName = "", RoleName = "", Token = "";
        public bool Admin;
        public HashSet<string> Perms = new HashSet<string>();
        public DateTime Exp;
        public long DepartmentId;
        public bool Can(string p) { return Admin || Perms.Contains(p); }
        public void Need(string p, string what) { if (!Can(p)) throw new PosError(403, "\"" + UserName + "\" için yetki yok: " + what); }
    }

    public class PosError : Exception {
        public int Status;
        public PosError(int st, string m) : base(m) { Status = st; }
    }
}
