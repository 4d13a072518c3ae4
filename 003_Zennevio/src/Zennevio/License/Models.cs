/*
 * Declares data holders for payment, update-check, template and module publishing, user-profile
 * and system-module catalog messages. Each holder is a sealed class of get/set properties over
 * private fields, with no logic of its own. It also declares FeatureGate, a static gate that
 * decides whether a command string may run. FeatureGate keeps process-wide static state, a
 * LicenseClient and an optional integrity callback, which Check reads on every call. Check passes
 * free commands at once; otherwise it runs the integrity callback, the admin-only test and the
 * license status in that order, and returns a Result carrying Ok and a message.
 */
using Localization;
using System;
using System.Collections.Generic;

namespace Zennevio.License
{
    /// <summary>
    /// All fields are left at their type defaults, so a new instance reports Success false, null
    /// strings and OrderId 0 until a setter runs.
    /// </summary>
    public sealed class PayPurchaseResponse
    {
        private bool fc;

        private string fd;

        private string fe;

        private string ff;

        private string fg;

        private string fh;

        private string fi;

        private string fj;

        private string fk;

        private long fl;

        /// <summary>
        /// Nothing in this class ties Success to Error, so both can hold values at once, and
        /// neither is checked against the other.
        /// </summary>
        public bool Success
        {
            get
            {
                return this.fc;
            }
            set
            {
                this.fc = value;
            }
        }

        public string Error
        {
            get
            {
                return this.fd;
            }
            set
            {
                this.fd = value;
            }
        }

        public string PurchaseUrl
        {
            get
            {
                return this.fe;
            }
            set
            {
                this.fe = value;
            }
        }

        public string QrCodeUrl
        {
            get
            {
                return this.ff;
            }
            set
            {
                this.ff = value;
            }
        }

        public string QrProxyUrl
        {
            get
            {
                return this.fg;
            }
            set
            {
                this.fg = value;
            }
        }

        public string ExpireTime
        {
            get
            {
                return this.fh;
            }
            set
            {
                this.fh = value;
            }
        }

        public string SkuId
        {
            get
            {
                return this.fi;
            }
            set
            {
                this.fi = value;
            }
        }

        public string Price
        {
            get
            {
                return this.fj;
            }
            set
            {
                this.fj = value;
            }
        }

        /// <summary>
        /// The same property name appears on PayStatusRequest and PayStatusResponse, but nothing
        /// here copies the value between them; any link is made by whoever builds the next request.
        /// </summary>
        public string IdempotencyKey
        {
            get
            {
                return this.fk;
            }
            set
            {
                this.fk = value;
            }
        }

        /// <summary>
        /// Stays 0 when never set, so this class alone cannot tell an unset order from an order
        /// numbered 0.
        /// </summary>
        public long OrderId
        {
            get
            {
                return this.fl;
            }
            set
            {
                this.fl = value;
            }
        }
    }

    /// <summary>
    /// Carries a single key that starts null; no check here that it is present before the request
    /// is used.
    /// </summary>
    public sealed class PayStatusRequest
    {
        private string fm;

        public string IdempotencyKey
        {
            get
            {
                return this.fm;
            }
            set
            {
                this.fm = value;
            }
        }
    }

    /// <summary>
    /// Only MembershipPlan gets an initial value here; every other field starts at its type default
    /// (false, null or none).
    /// </summary>
    public sealed class PayStatusResponse
    {
        private bool fn;

        private string fo;

        private string fp;

        private bool fq;

        private bool fr;

        /// <summary>
        /// Unlike the other string fields in this class, the plan starts from
        /// StringTable.GetText4() rather than null, so readers of a fresh instance see that value
        /// instead.
        /// </summary>
        private string fs = StringTable.GetText4();

        /// <summary>
        /// Nullable, so a missing expiry stays null instead of taking default(DateTime).
        /// </summary>
        private DateTime? ft;

        private string fu;

        private string fv;

        private string fw;

        private string fx;

        private string fy;

        public bool Success
        {
            get
            {
                return this.fn;
            }
            set
            {
                this.fn = value;
            }
        }

        public string Error
        {
            get
            {
                return this.fo;
            }
            set
            {
                this.fo = value;
            }
        }

        public string Decision
        {
            get
            {
                return this.fp;
            }
            set
            {
                this.fp = value;
            }
        }

        /// <summary>
        /// AccessGranted, MemberActive and Decision are independent values; nothing here derives
        /// one from another, so a response can set them in any combination.
        /// </summary>
        public bool AccessGranted
        {
            get
            {
                return this.fq;
            }
            set
            {
                this.fq = value;
            }
        }

        public bool MemberActive
        {
            get
            {
                return this.fr;
            }
            set
            {
                this.fr = value;
            }
        }

        public string MembershipPlan
        {
            get
            {
                return this.fs;
            }
            set
            {
                this.fs = value;
            }
        }

        public DateTime? MembershipExpiresAt
        {
            get
            {
                return this.ft;
            }
            set
            {
                this.ft = value;
            }
        }

        public string IdempotencyKey
        {
            get
            {
                return this.fu;
            }
            set
            {
                this.fu = value;
            }
        }

        public string TransactionStatus
        {
            get
            {
                return this.fv;
            }
            set
            {
                this.fv = value;
            }
        }

        /// <summary>
        /// Held as a string, unlike MembershipExpiresAt, so any parsing into a time is left to the
        /// code that reads it.
        /// </summary>
        public string TransactionCheckedAt
        {
            get
            {
                return this.fw;
            }
            set
            {
                this.fw = value;
            }
        }

        public string PurchaseUrl
        {
            get
            {
                return this.fx;
            }
            set
            {
                this.fx = value;
            }
        }

        public string QrCodeUrl
        {
            get
            {
                return this.fy;
            }
            set
            {
                this.fy = value;
            }
        }
    }

    /// <summary>
    /// All three fields start from StringTable.GetText4() rather than null.
    /// </summary>
    public sealed class UpdateCheckRequest
    {
        private string fz = StringTable.GetText4();

        private string ga = StringTable.GetText4();

        private string gb = StringTable.GetText4();

        public string Version
        {
            get
            {
                return this.fz;
            }
            set
            {
                this.fz = value;
            }
        }

        public string BuildHash
        {
            get
            {
                return this.ga;
            }
            set
            {
                this.ga = value;
            }
        }

        /// <summary>
        /// ClientNonce is also a property of UpdateCheckResponse and SystemModuleCatalogResponse.
        /// No comparison between request and response nonces takes place in these classes.
        /// </summary>
        public string ClientNonce
        {
            get
            {
                return this.gb;
            }
            set
            {
                this.gb = value;
            }
        }
    }

    /// <summary>
    /// The first seven fields start from StringTable.GetText4(); the last four start null, so code
    /// reading a fresh instance must handle both.
    /// </summary>
    public sealed class UpdateCheckResponse
    {
        private string gc = StringTable.GetText4();

        private bool gd;

        private string ge = StringTable.GetText4();

        private string gf = StringTable.GetText4();

        private string gg = StringTable.GetText4();

        private string gh = StringTable.GetText4();

        private string gi = StringTable.GetText4();

        /// <summary>
        /// From here on the fields start null, so ClientNonce, ServerTime, SignedPayload and
        /// Signature are null until assigned.
        /// </summary>
        private string gj;

        private string gk;

        private string gl;

        private string gm;

        public string LatestVersion
        {
            get
            {
                return this.gc;
            }
            set
            {
                this.gc = value;
            }
        }

        public bool ForceUpdate
        {
            get
            {
                return this.gd;
            }
            set
            {
                this.gd = value;
            }
        }

        public string ObsoleteDate
        {
            get
            {
                return this.ge;
            }
            set
            {
                this.ge = value;
            }
        }

        public string DownloadUrl
        {
            get
            {
                return this.gf;
            }
            set
            {
                this.gf = value;
            }
        }

        /// <summary>
        /// Stored as a plain string with no check on its length or characters.
        /// </summary>
        public string Sha256
        {
            get
            {
                return this.gg;
            }
            set
            {
                this.gg = value;
            }
        }

        public string ReleaseNotes
        {
            get
            {
                return this.gh;
            }
            set
            {
                this.gh = value;
            }
        }

        public string VersionStatus
        {
            get
            {
                return this.gi;
            }
            set
            {
                this.gi = value;
            }
        }

        public string ClientNonce
        {
            get
            {
                return this.gj;
            }
            set
            {
                this.gj = value;
            }
        }

        public string ServerTime
        {
            get
            {
                return this.gk;
            }
            set
            {
                this.gk = value;
            }
        }

        /// <summary>
        /// SignedPayload and Signature are kept as separate strings; this class does not verify one
        /// against the other.
        /// </summary>
        public string SignedPayload
        {
            get
            {
                return this.gl;
            }
            set
            {
                this.gl = value;
            }
        }

        public string Signature
        {
            get
            {
                return this.gm;
            }
            set
            {
                this.gm = value;
            }
        }
    }

    /// <summary>
    /// Has no members, so every instance carries no data.
    /// </summary>
    public sealed class EmptyRequest
    {
    }

    /// <summary>
    /// Version starts at 0 and Json starts from StringTable.GetText4(). ModulePublishRequest has
    /// the same shape but is a separate type, so the two are not interchangeable.
    /// </summary>
    public sealed class TemplatePublishRequest
    {
        private int gn;

        private string go = StringTable.GetText4();

        public int Version
        {
            get
            {
                return this.gn;
            }
            set
            {
                this.gn = value;
            }
        }

        public string Json
        {
            get
            {
                return this.go;
            }
            set
            {
                this.go = value;
            }
        }
    }

    /// <summary>
    /// Same two properties and defaults as TemplatePublishRequest, declared as its own type.
    /// </summary>
    public sealed class ModulePublishRequest
    {
        private int gp;

        private string gq = StringTable.GetText4();

        public int Version
        {
            get
            {
                return this.gp;
            }
            set
            {
                this.gp = value;
            }
        }

        public string Json
        {
            get
            {
                return this.gq;
            }
            set
            {
                this.gq = value;
            }
        }
    }

    /// <summary>
    /// Pairs an Id with a Json string; both start from StringTable.GetText4(), and neither is
    /// checked for format here.
    /// </summary>
    public sealed class UserProfileFileItem
    {
        private string gr = StringTable.GetText4();

        private string gs = StringTable.GetText4();

        public string Id
        {
            get
            {
                return this.gr;
            }
            set
            {
                this.gr = value;
            }
        }

        public string Json
        {
            get
            {
                return this.gs;
            }
            set
            {
                this.gs = value;
            }
        }
    }

    /// <summary>
    /// Both lists start as new empty lists, so Add works on a fresh instance; the setters can still
    /// replace a list with another list or with null.
    /// </summary>
    public sealed class UserProfileSnapshot
    {
        private long gt;

        private string gu = StringTable.GetText4();

        private string gv = StringTable.GetText4();

        private string gw = StringTable.GetText4();

        private string gx = StringTable.GetText4();

        private List<UserProfileFileItem> gy = new List<UserProfileFileItem>();

        private List<UserProfileFileItem> gz = new List<UserProfileFileItem>();

        /// <summary>
        /// A long that stays 0 until set; no ordering or increment rule is applied in this class.
        /// </summary>
        public long Revision
        {
            get
            {
                return this.gt;
            }
            set
            {
                this.gt = value;
            }
        }

        public string UpdatedAtUtc
        {
            get
            {
                return this.gu;
            }
            set
            {
                this.gu = value;
            }
        }

        public string ProfileSha256
        {
            get
            {
                return this.gv;
            }
            set
            {
                this.gv = value;
            }
        }

        public string AdminJson
        {
            get
            {
                return this.gw;
            }
            set
            {
                this.gw = value;
            }
        }

        public string CommandsJson
        {
            get
            {
                return this.gx;
            }
            set
            {
                this.gx = value;
            }
        }

        public List<UserProfileFileItem> Templates
        {
            get
            {
                return this.gy;
            }
            set
            {
                this.gy = value;
            }
        }

        public List<UserProfileFileItem> Modules
        {
            get
            {
                return this.gz;
            }
            set
            {
                this.gz = value;
            }
        }
    }

    /// <summary>
    /// Each Include flag sits beside the content it names, but nothing here checks them against
    /// each other; for example IncludeTemplates false with a non-empty Templates list is allowed.
    /// </summary>
    public sealed class UserProfileUploadRequest
    {
        private bool ha;

        private string hc = StringTable.GetText4();

        private bool hd;

        private string he = StringTable.GetText4();

        private bool hf;

        /// <summary>
        /// Starts as an empty list, so a caller can Add items without creating the list first.
        /// </summary>
        private List<UserProfileFileItem> hg = new List<UserProfileFileItem>();

        private bool hh;

        private List<UserProfileFileItem> hi = new List<UserProfileFileItem>();

        public bool IncludeAdmin
        {
            get
            {
                return this.ha;
            }
            set
            {
                this.ha = value;
            }
        }

        public string AdminJson
        {
            get
            {
                return this.hc;
            }
            set
            {
                this.hc = value;
            }
        }

        public bool IncludeCommands
        {
            get
            {
                return this.hd;
            }
            set
            {
                this.hd = value;
            }
        }

        public string CommandsJson
        {
            get
            {
                return this.he;
            }
            set
            {
                this.he = value;
            }
        }

        public bool IncludeTemplates
        {
            get
            {
                return this.hf;
            }
            set
            {
                this.hf = value;
            }
        }

        public List<UserProfileFileItem> Templates
        {
            get
            {
                return this.hg;
            }
            set
            {
                this.hg = value;
            }
        }

        public bool IncludeModules
        {
            get
            {
                return this.hh;
            }
            set
            {
                this.hh = value;
            }
        }

        public List<UserProfileFileItem> Modules
        {
            get
            {
                return this.hi;
            }
            set
            {
                this.hi = value;
            }
        }
    }

    /// <summary>
    /// Revision starts at 0, UpdatedAtUtc starts from StringTable.GetText4(), and Error starts
    /// null; Success does not depend on Error here.
    /// </summary>
    public sealed class UserProfileSaveResponse
    {
        private bool hj;

        private long hk;

        private string hl = StringTable.GetText4();

        private string hm;

        public bool Success
        {
            get
            {
                return this.hj;
            }
            set
            {
                this.hj = value;
            }
        }

        public long Revision
        {
            get
            {
                return this.hk;
            }
            set
            {
                this.hk = value;
            }
        }

        public string UpdatedAtUtc
        {
            get
            {
                return this.hl;
            }
            set
            {
                this.hl = value;
            }
        }

        public string Error
        {
            get
            {
                return this.hm;
            }
            set
            {
                this.hm = value;
            }
        }
    }

    /// <summary>
    /// Version starts at 1 here, while TemplatePublishRequest and ModulePublishRequest start their
    /// Version at 0.
    /// </summary>
    public sealed class SystemModuleItem
    {
        private string hn = StringTable.GetText4();

        private int ho = 1;

        private string hp = StringTable.GetText4();

        private string hq = StringTable.GetText4();

        public string Id
        {
            get
            {
                return this.hn;
            }
            set
            {
                this.hn = value;
            }
        }

        public int Version
        {
            get
            {
                return this.ho;
            }
            set
            {
                this.ho = value;
            }
        }

        public string Json
        {
            get
            {
                return this.hp;
            }
            set
            {
                this.hp = value;
            }
        }

        public string UpdatedAtUtc
        {
            get
            {
                return this.hq;
            }
            set
            {
                this.hq = value;
            }
        }
    }

    /// <summary>
    /// Revision starts at 0, Modules starts as an empty list, and every string starts from
    /// StringTable.GetText4(). The catalog carries its own SignedPayload and Signature, which are
    /// not checked in this class.
    /// </summary>
    public sealed class SystemModuleCatalogResponse
    {
        private long hr;

        private string hs = StringTable.GetText4();

        private string ht = StringTable.GetText4();

        private List<SystemModuleItem> hu = new List<SystemModuleItem>();

        private string hv = StringTable.GetText4();

        private string hw = StringTable.GetText4();

        private string hx = StringTable.GetText4();

        public long Revision
        {
            get
            {
                return this.hr;
            }
            set
            {
                this.hr = value;
            }
        }

        public string UpdatedAtUtc
        {
            get
            {
                return this.hs;
            }
            set
            {
                this.hs = value;
            }
        }

        public string ModulesSha256
        {
            get
            {
                return this.ht;
            }
            set
            {
                this.ht = value;
            }
        }

        public List<SystemModuleItem> Modules
        {
            get
            {
                return this.hu;
            }
            set
            {
                this.hu = value;
            }
        }

        public string ClientNonce
        {
            get
            {
                return this.hv;
            }
            set
            {
                this.hv = value;
            }
        }

        public string SignedPayload
        {
            get
            {
                return this.hw;
            }
            set
            {
                this.hw = value;
            }
        }

        public string Signature
        {
            get
            {
                return this.hx;
            }
            set
            {
                this.hx = value;
            }
        }
    }

    /// <summary>
    /// All state is static, so one Client and one IntegrityCheck serve every caller in the process.
    /// No locking guards the setters.
    /// </summary>
    public static class FeatureGate
    {
        private static LicenseClient hy;

        private static Func<bool> hz;

        /// <summary>
        /// Compared with StringComparer.OrdinalIgnoreCase, so a command differing from an entry
        /// only in letter case still counts as free. Membership in this set makes Check return
        /// before any license or integrity test.
        /// </summary>
        public static readonly HashSet<string> Free = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StringTable.GetText13(),
            StringTable.GetText14(),
            StringTable.GetText15(),
            StringTable.GetText16(),
            StringTable.GetText17(),
            StringTable.GetText18(),
            StringTable.GetText19()
        };

        /// <summary>
        /// Also case-insensitive. A command here needs licenseStatus.IsAdmin in Check, on top of
        /// the usual license test.
        /// </summary>
        public static readonly HashSet<string> AdminOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase)         { StringTable.GetText20() };

        public static LicenseClient Client
        {
            get
            {
                return hy;
            }
            set
            {
                hy = value;
            }
        }

        /// <summary>
        /// Optional. When null, Check skips the integrity step entirely rather than failing.
        /// </summary>
        public static Func<bool> IntegrityCheck
        {
            get
            {
                return hz;
            }
            set
            {
                hz = value;
            }
        }

        /// <summary>
        /// Tests run in a fixed order: Free set, integrity callback, admin-only set, CanUse with
        /// IsUsableNow, then a message chosen by license state. The first failing test supplies the
        /// message. For example, a non-admin running an AdminOnly command while IntegrityCheck
        /// returns false gets the StringTable.GetText7() message, not the admin one.
        /// </summary>
        public static Result Check(string command)
        {
            // Returns before Client or IntegrityCheck is read, so free commands work even with no
            // client assigned or a failing integrity callback.
            if (Free.Contains(command))
            {
                return new Result(Ok: true, StringTable.GetText4());
            }
            LicenseClient client = Client;
            // A null Client, or a client whose Status is null, falls back to a new LicenseStatus.
            // The later tests then run against that default status instead of throwing.
            LicenseStatus licenseStatus = client?.Status ?? new LicenseStatus();
            // The callback runs on each call to Check for any command outside the Free set.
            if (IntegrityCheck != null && !IntegrityCheck())
            {
                return new Result(Ok: false, StringTable.GetText7());
            }
            // Runs only for commands in AdminOnly. Other commands skip it and go straight to the
            // CanUse test.
            if (AdminOnly.Contains(command) && !licenseStatus.IsAdmin)
            {
                return new Result(Ok: false, StringTable.GetText8());
            }
            // With CanUse true, a non-null Client must still pass IsUsableNow. Its out reason
            // becomes the message on failure. When Client is null this path succeeds without that
            // extra test.
            if (licenseStatus.CanUse)
            {
                string reason;
                // Reads the Client property again rather than the local copy taken above.
                if (Client != null && !Client.IsUsableNow(out reason))
                {
                    return new Result(Ok: false, reason);
                }
                return new Result(Ok: true, StringTable.GetText4());
            }
            // Reached only when CanUse is false. Each listed state picks its own message, and any
            // other state falls to the default branch, which appends StringTable.GetText12() to
            // licenseStatus.Message.
            switch (licenseStatus.State)
            {
                case LicenseState.未登录:
                    return new Result(Ok: false, StringTable.GetText9());
                case LicenseState.会员到期:
                    return new Result(Ok: false, licenseStatus.Message + StringTable.GetText10());
                case LicenseState.版本停用:
                    return new Result(Ok: false, licenseStatus.Message + StringTable.GetText11());
                // Here the status message is returned alone, while the other named states append a
                // StringTable text after it.
                case LicenseState.网络断开:
                    return new Result(Ok: false, licenseStatus.Message);
                default:
                    return new Result(Ok: false, licenseStatus.Message + StringTable.GetText12());
            }
        }

        /// <summary>
        /// A readonly record struct, so results compare by Ok and Message values and are copied on
        /// assignment.
        /// </summary>
        public readonly record struct Result(bool Ok, string Message);
    }
}
