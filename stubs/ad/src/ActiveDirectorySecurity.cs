// Stand-in for System.DirectoryServices.ActiveDirectorySecurity, ActiveDirectoryAccessRule,
// ActiveDirectoryAuditRule and ActiveDirectoryRights off Windows: only the members the console calls. The
// object's nTSecurityDescriptor (binary, as AD stores it) is parsed and rebuilt with the framework's
// RawSecurityDescriptor; SIDs are named from the stand-in directory (objectSid / sAMAccountName) or the
// well-known table, the way LSA lookups name them on Windows.
using System.Security.AccessControl;
using System.Security.Principal;
using Lordalin.Stubs.DirectoryServices;

namespace System.DirectoryServices
{
    [Flags]
    public enum ActiveDirectoryRights
    {
        CreateChild = 1, DeleteChild = 2, ListChildren = 4, Self = 8, ReadProperty = 16, WriteProperty = 32,
        DeleteTree = 64, ListObject = 128, ExtendedRight = 256, Delete = 65536, ReadControl = 131072,
        GenericExecute = 131076, GenericWrite = 131112, GenericRead = 131220, WriteDacl = 262144,
        WriteOwner = 524288, GenericAll = 983551, Synchronize = 1048576, AccessSystemSecurity = 16777216
    }

    public class ActiveDirectoryAccessRule : ObjectAccessRule
    {
        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type)
            : this(identity, (int)adRights, type, Guid.Empty, false, InheritanceFlags.None, PropagationFlags.None, Guid.Empty) { }

        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, Guid objectType)
            : this(identity, (int)adRights, type, objectType, false, InheritanceFlags.None, PropagationFlags.None, Guid.Empty) { }

        internal ActiveDirectoryAccessRule(IdentityReference identity, int accessMask, AccessControlType type, Guid objectType,
                                           bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags,
                                           Guid inheritedObjectType)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, type) { }

        public ActiveDirectoryRights ActiveDirectoryRights => (ActiveDirectoryRights)AccessMask;
    }

    public class ActiveDirectoryAuditRule : ObjectAuditRule
    {
        public ActiveDirectoryAuditRule(IdentityReference identity, ActiveDirectoryRights adRights, AuditFlags auditFlags)
            : this(identity, (int)adRights, auditFlags, Guid.Empty, false, InheritanceFlags.None, PropagationFlags.None, Guid.Empty) { }

        internal ActiveDirectoryAuditRule(IdentityReference identity, int accessMask, AuditFlags auditFlags, Guid objectType,
                                          bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags,
                                          Guid inheritedObjectType)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, auditFlags) { }

        public ActiveDirectoryRights ActiveDirectoryRights => (ActiveDirectoryRights)AccessMask;
    }

    public class ActiveDirectorySecurity
    {
        private sealed class Ace
        {
            public SecurityIdentifier Sid = null!;
            public int Mask;
            public AceQualifier Qualifier;
            public AceFlags Flags;
            public Guid ObjectType;
            public Guid InheritedObjectType;
            public bool IsInherited => (Flags & AceFlags.Inherited) != 0;
        }

        private SecurityIdentifier? _owner;
        private SecurityIdentifier? _group;
        private bool _protected;
        private bool _saclPresent;
        private readonly List<Ace> _dacl = new();
        private readonly List<Ace> _sacl = new();
        private readonly Dictionary<string, IdentityReference> _names = new(StringComparer.OrdinalIgnoreCase);
        internal bool Modified;

        public ActiveDirectorySecurity() { }

        internal ActiveDirectorySecurity(byte[]? raw, SecurityMasks masks)
        {
            if (raw is null || raw.Length < 20) return;
            var sd = new RawSecurityDescriptor(raw, 0);
            _owner = sd.Owner;
            _group = sd.Group;
            _protected = (sd.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0;
            if (sd.DiscretionaryAcl is not null) foreach (GenericAce g in sd.DiscretionaryAcl) Add(_dacl, g);
            if (sd.SystemAcl is not null) { _saclPresent = true; foreach (GenericAce g in sd.SystemAcl) Add(_sacl, g); }
        }

        private static void Add(List<Ace> list, GenericAce g)
        {
            switch (g)
            {
                case ObjectAce o:
                    list.Add(new Ace
                    {
                        Sid = o.SecurityIdentifier, Mask = o.AccessMask, Qualifier = o.AceQualifier, Flags = o.AceFlags,
                        ObjectType = (o.ObjectAceFlags & ObjectAceFlags.ObjectAceTypePresent) != 0 ? o.ObjectAceType : Guid.Empty,
                        InheritedObjectType = (o.ObjectAceFlags & ObjectAceFlags.InheritedObjectAceTypePresent) != 0 ? o.InheritedObjectAceType : Guid.Empty
                    });
                    break;
                case CommonAce c:
                    list.Add(new Ace { Sid = c.SecurityIdentifier, Mask = c.AccessMask, Qualifier = c.AceQualifier, Flags = c.AceFlags });
                    break;
            }
        }

        private IdentityReference Name(SecurityIdentifier sid, Type targetType)
        {
            if (targetType != typeof(NTAccount)) return sid;
            if (!_names.TryGetValue(sid.Value, out var id))
            {
                var n = AdStandIn.SidToName(sid.Value);
                id = n is null ? sid : new NTAccount(n);
                _names[sid.Value] = id;
            }
            return id;
        }

        private static SecurityIdentifier ToSid(IdentityReference identity)
        {
            if (identity is SecurityIdentifier s) return s;
            var sid = AdStandIn.NameToSid(identity.Value);
            if (sid is null) throw new IdentityNotMappedException("Some or all identity references could not be translated.");
            return new SecurityIdentifier(sid);
        }

        private static InheritanceFlags Inh(AceFlags f)
            => ((f & AceFlags.ContainerInherit) != 0 ? InheritanceFlags.ContainerInherit : 0)
             | ((f & AceFlags.ObjectInherit) != 0 ? InheritanceFlags.ObjectInherit : 0);

        private static PropagationFlags Prop(AceFlags f)
            => ((f & AceFlags.NoPropagateInherit) != 0 ? PropagationFlags.NoPropagateInherit : 0)
             | ((f & AceFlags.InheritOnly) != 0 ? PropagationFlags.InheritOnly : 0);

        public AuthorizationRuleCollection GetAccessRules(bool includeExplicit, bool includeInherited, Type targetType)
        {
            var col = new AuthorizationRuleCollection();
            foreach (var a in _dacl)
            {
                if (a.IsInherited ? !includeInherited : !includeExplicit) continue;
                if (a.Qualifier != AceQualifier.AccessAllowed && a.Qualifier != AceQualifier.AccessDenied) continue;
                col.AddRule(new ActiveDirectoryAccessRule(Name(a.Sid, targetType), a.Mask,
                    a.Qualifier == AceQualifier.AccessAllowed ? AccessControlType.Allow : AccessControlType.Deny,
                    a.ObjectType, a.IsInherited, Inh(a.Flags), Prop(a.Flags), a.InheritedObjectType));
            }
            return col;
        }

        public AuthorizationRuleCollection GetAuditRules(bool includeExplicit, bool includeInherited, Type targetType)
        {
            var col = new AuthorizationRuleCollection();
            foreach (var a in _sacl)
            {
                if (a.IsInherited ? !includeInherited : !includeExplicit) continue;
                var af = ((a.Flags & AceFlags.SuccessfulAccess) != 0 ? AuditFlags.Success : 0)
                       | ((a.Flags & AceFlags.FailedAccess) != 0 ? AuditFlags.Failure : 0);
                col.AddRule(new ActiveDirectoryAuditRule(Name(a.Sid, targetType), a.Mask, af, a.ObjectType,
                    a.IsInherited, Inh(a.Flags), Prop(a.Flags), a.InheritedObjectType));
            }
            return col;
        }

        private static AceFlags FlagsOf(ObjectAccessRule r)
            => ((r.InheritanceFlags & InheritanceFlags.ContainerInherit) != 0 ? AceFlags.ContainerInherit : 0)
             | ((r.InheritanceFlags & InheritanceFlags.ObjectInherit) != 0 ? AceFlags.ObjectInherit : 0)
             | ((r.PropagationFlags & PropagationFlags.NoPropagateInherit) != 0 ? AceFlags.NoPropagateInherit : 0)
             | ((r.PropagationFlags & PropagationFlags.InheritOnly) != 0 ? AceFlags.InheritOnly : 0);

        public void AddAccessRule(ActiveDirectoryAccessRule rule)
        {
            var sid = ToSid(rule.IdentityReference);
            var q = rule.AccessControlType == AccessControlType.Allow ? AceQualifier.AccessAllowed : AceQualifier.AccessDenied;
            var flags = FlagsOf(rule);
            // As the framework does, a rule equal to an explicit ACE but for its rights merges into it.
            var same = _dacl.FirstOrDefault(a => !a.IsInherited && a.Sid == sid && a.Qualifier == q && a.Flags == flags
                                                 && a.ObjectType == rule.ObjectType && a.InheritedObjectType == rule.InheritedObjectType);
            if (same is not null) same.Mask |= (int)rule.ActiveDirectoryRights;
            else _dacl.Add(new Ace { Sid = sid, Mask = (int)rule.ActiveDirectoryRights, Qualifier = q, Flags = flags,
                                     ObjectType = rule.ObjectType, InheritedObjectType = rule.InheritedObjectType });
            Modified = true;
        }

        public void RemoveAccessRuleSpecific(ActiveDirectoryAccessRule rule)
        {
            var sid = ToSid(rule.IdentityReference);
            var q = rule.AccessControlType == AccessControlType.Allow ? AceQualifier.AccessAllowed : AceQualifier.AccessDenied;
            var flags = FlagsOf(rule);
            int i = _dacl.FindIndex(a => !a.IsInherited && a.Sid == sid && a.Qualifier == q && a.Mask == (int)rule.ActiveDirectoryRights
                                         && (a.Flags & ~AceFlags.Inherited) == flags
                                         && a.ObjectType == rule.ObjectType && a.InheritedObjectType == rule.InheritedObjectType);
            if (i >= 0) { _dacl.RemoveAt(i); Modified = true; }
        }

        public void PurgeAccessRules(IdentityReference identity)
        {
            var sid = ToSid(identity);
            if (_dacl.RemoveAll(a => !a.IsInherited && a.Sid == sid) > 0) Modified = true;
        }

        public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance)
        {
            _protected = isProtected;
            if (isProtected)
            {
                if (preserveInheritance) foreach (var a in _dacl) a.Flags &= ~AceFlags.Inherited;
                else _dacl.RemoveAll(a => a.IsInherited);
            }
            Modified = true;
        }

        public byte[] GetSecurityDescriptorBinaryForm()
        {
            static RawAcl Build(IEnumerable<Ace> aces)
            {
                var list = aces.ToList();
                var acl = new RawAcl(GenericAcl.AclRevisionDS, list.Count);
                // Canonical order: explicit deny, explicit allow, then inherited ACEs in their order.
                var ordered = list.Where(a => !a.IsInherited && a.Qualifier == AceQualifier.AccessDenied)
                    .Concat(list.Where(a => !a.IsInherited && a.Qualifier != AceQualifier.AccessDenied))
                    .Concat(list.Where(a => a.IsInherited));
                int i = 0;
                foreach (var a in ordered)
                {
                    GenericAce g;
                    if (a.ObjectType != Guid.Empty || a.InheritedObjectType != Guid.Empty)
                    {
                        var of = (a.ObjectType != Guid.Empty ? ObjectAceFlags.ObjectAceTypePresent : 0)
                               | (a.InheritedObjectType != Guid.Empty ? ObjectAceFlags.InheritedObjectAceTypePresent : 0);
                        g = new ObjectAce(a.Flags, a.Qualifier, a.Mask, a.Sid, of, a.ObjectType, a.InheritedObjectType, false, null);
                    }
                    else g = new CommonAce(a.Flags, a.Qualifier, a.Mask, a.Sid, false, null);
                    acl.InsertAce(i++, g);
                }
                return acl;
            }

            var flags = ControlFlags.SelfRelative | ControlFlags.DiscretionaryAclPresent
                      | (_protected ? ControlFlags.DiscretionaryAclProtected : 0)
                      | (_saclPresent ? ControlFlags.SystemAclPresent : 0);
            var sd = new RawSecurityDescriptor(flags, _owner, _group, _saclPresent ? Build(_sacl) : null, Build(_dacl));
            var bytes = new byte[sd.BinaryLength];
            sd.GetBinaryForm(bytes, 0);
            return bytes;
        }
    }
}
