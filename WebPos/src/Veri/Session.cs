// Session: a signed-in user (or a system actor such as QR/Kiosk/Kurye) on one tenant.
using System;
using System.Collections.Generic;

namespace WebPos
{
    public class Session
    {
        public TenantDb T;
        public long UserId;
        public string UserName = "";
        public long RoleId;
        public string RoleName = "";
        public bool Admin;
        public string Token = "";
        public DateTime Exp;
        public HashSet<string> Perms = new HashSet<string>();

        public bool Can(string perm) { return Admin || (perm != null && Perms.Contains(perm)); }
        public void Need(string perm, string what)
        {
            if (!Can(perm)) throw new PosError(403, "\"" + UserName + "\" için yetki yok: " + what);
        }
    }
}
