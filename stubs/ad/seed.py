#!/usr/bin/env python3
"""Stand-in for the contents of the lordalin.test Active Directory (domain partition and Configuration
partition with Public Key Services): writes the seed LDIF that slapd-start.sh loads into the stand-in
directory. Usage: seed.py CERTDIR > seed.ldif, where CERTDIR holds LORDALIN-CA1.cer / LORDALIN-CA2.cer and
LORDALIN-CA1.crl / LORDALIN-CA2.crl (DER) made by slapd-start.sh.
Binary values (SIDs, security descriptors, periods, key usage) are encoded as AD stores them."""
import base64, os, struct, sys, uuid

BASE = "DC=lordalin,DC=test"
CONFIG = "CN=Configuration," + BASE
PKS = "CN=Public Key Services,CN=Services," + CONFIG
DOMAIN_SID = "S-1-5-21-3623811015-3361044348-30300820"
CERTDIR = sys.argv[1] if len(sys.argv) > 1 else "."

ENROLL = "0e10c968-78fb-11d2-90d4-00c04f79dc55"      # Certificate-Enrollment extended right
AUTOENROLL = "a05b8cc2-17bc-4802-a710-e7c15ab866a2"  # Certificate-AutoEnrollment extended right
FULL = 0x000F01FF       # GenericAll as AD stores it
READ = 0x00020094       # ReadControl | ListChildren | ReadProperty | ListObject
WRITE_PROP = 0x00000020
CONTROL_ACCESS = 0x00000100


def sid_bytes(sid):
    parts = sid.split("-")
    auth = int(parts[2])
    subs = [int(p) for p in parts[3:]]
    return bytes([1, len(subs)]) + auth.to_bytes(6, "big") + b"".join(struct.pack("<I", s) for s in subs)


def dsid(rid):
    return DOMAIN_SID + "-" + str(rid)


def ace(sid, mask, object_type=None):
    s = sid_bytes(sid)
    if object_type is None:
        body = struct.pack("<I", mask) + s
        return struct.pack("<BBH", 0x00, 0, 4 + len(body)) + body
    body = struct.pack("<II", mask, 1) + uuid.UUID(object_type).bytes_le + s
    return struct.pack("<BBH", 0x05, 0, 4 + len(body)) + body


def sd(owner, group, aces):
    acl_body = b"".join(aces)
    acl = struct.pack("<BBHHH", 4, 0, 8 + len(acl_body), len(aces), 0) + acl_body
    o, g = sid_bytes(owner), sid_bytes(group)
    off_owner = 20
    off_group = off_owner + len(o)
    off_dacl = off_group + len(g)
    control = 0x8000 | 0x0004  # self-relative, DACL present
    return struct.pack("<BBHIIII", 1, 0, control, off_owner, off_group, 0, off_dacl) + o + g + acl


def period(days):
    # AD stores pKIExpirationPeriod / pKIOverlapPeriod as a negative FILETIME interval, little-endian.
    return struct.pack("<q", -days * 864000000000)


def guid_dn(g):
    return "CN={" + g + "},CN=Policies,CN=System," + BASE


out = []


def entry(dn, attrs):
    out.append("dn: " + dn)
    for name, values in attrs:
        if not isinstance(values, list):
            values = [values]
        for v in values:
            if isinstance(v, bytes):
                out.append(name + ":: " + base64.b64encode(v).decode())
            elif isinstance(v, int):
                out.append(name + ": " + str(v))
            elif any(ord(c) > 126 for c in v) or v.startswith((" ", ":", "<")):
                out.append(name + ":: " + base64.b64encode(v.encode()).decode())
            else:
                out.append(name + ": " + v)
    out.append("")


def cn_of(dn):
    return dn.split(",", 1)[0].split("=", 1)[1]


def container(dn, cls="container"):
    entry(dn, [("objectClass", ["top", cls]), ("cn", cn_of(dn)), ("name", cn_of(dn))])


def read_file(name):
    p = os.path.join(CERTDIR, name)
    return open(p, "rb").read() if os.path.exists(p) else None


ADMINS_SD = sd(dsid(512), dsid(512), [ace(dsid(512), FULL), ace(dsid(519), FULL), ace("S-1-5-18", FULL),
                                      ace("S-1-5-11", READ)])

# ── Domain partition ─────────────────────────────────────────────────────────
GPO_DEFAULT = "31B2F340-016D-11D2-945F-00C04FB984F9"
GPO_DC = "6AC1786C-016F-11D2-945F-00C04fB984F9"
GPO_AUTOENROLL = "5D3F8E0A-7C41-4B0E-9A66-2B1F0C6E7A11"
entry(BASE, [("objectClass", ["top", "domainDNS"]), ("dc", "lordalin"), ("name", "lordalin"),
             ("objectSid", sid_bytes(DOMAIN_SID)), ("nTSecurityDescriptor", ADMINS_SD),
             ("gPLink", f"[LDAP://cn={{{GPO_AUTOENROLL}}},cn=policies,cn=system,{BASE};0]"
                        f"[LDAP://cn={{{GPO_DEFAULT}}},cn=policies,cn=system,{BASE};0]")])
for c in ["CN=Users", "CN=Computers", "CN=System", "CN=Program Data"]:
    container(c + "," + BASE)
container("CN=Builtin," + BASE, "builtinDomain")
container("CN=Policies,CN=System," + BASE)
for ou, link in [("Domain Controllers", GPO_DC), ("Servers", None), ("Staff", None), ("Groups", None),
                 ("Service Accounts", None)]:
    attrs = [("objectClass", ["top", "organizationalUnit"]), ("ou", ou), ("name", ou)]
    if link:
        attrs.append(("gPLink", f"[LDAP://cn={{{link}}},cn=policies,cn=system,{BASE};0]"))
    entry(f"OU={ou},{BASE}", attrs)
for g, name in [(GPO_DEFAULT, "Default Domain Policy"), (GPO_DC, "Default Domain Controllers Policy"),
                (GPO_AUTOENROLL, "PKI Certificate Autoenrollment")]:
    entry(guid_dn(g), [("objectClass", ["top", "container", "groupPolicyContainer"]), ("cn", "{" + g + "}"),
                       ("displayName", name), ("flags", 0), ("versionNumber", 3),
                       ("gPCFileSysPath", f"\\\\lordalin.test\\SysVol\\lordalin.test\\Policies\\{{{g}}}")])

users = [  # cn, sam, rid, dn parent, uac, extra
    ("Administrator", "Administrator", 500, "CN=Users", 66048, [("description", "Built-in account for administering the domain")]),
    ("Guest", "Guest", 501, "CN=Users", 66082, []),
    ("krbtgt", "krbtgt", 502, "CN=Users", 514, []),
    ("PKI Admin", "pkiadmin", 1105, "OU=Staff", 512, [("mail", "pkiadmin@lordalin.test"), ("givenName", "PKI"), ("sn", "Admin")]),
    ("Alice Martin", "alice", 1106, "OU=Staff", 512, [("mail", "alice@lordalin.test"), ("givenName", "Alice"), ("sn", "Martin"),
                                                      ("altSecurityIdentities", "X509:<I>DC=test,DC=lordalin,CN=LORDALIN-CA1<S>CN=Alice Martin")]),
    ("Bob Durand", "bob", 1107, "OU=Staff", 512, [("mail", "bob@lordalin.test"), ("givenName", "Bob"), ("sn", "Durand"),
                                                  ("msDS-KeyCredentialLink", "B:828:0002000020000100stand-in:" + f"CN=Bob Durand,OU=Staff,{BASE}")]),
    ("svc-web", "svc-web", 1108, "OU=Service Accounts", 66048, [("servicePrincipalName", "HTTP/web1.lordalin.test"),
                                                                 ("msDS-AllowedToDelegateTo", "HTTP/ca1.lordalin.test")]),
]
for cn, sam, rid, parent, uac, extra in users:
    dn = f"CN={cn},{parent},{BASE}"
    entry(dn, [("objectClass", ["top", "person", "organizationalPerson", "user"]), ("cn", cn), ("name", cn),
               ("displayName", cn), ("sAMAccountName", sam), ("userPrincipalName", f"{sam}@lordalin.test"),
               ("objectSid", sid_bytes(dsid(rid))), ("userAccountControl", uac), ("sAMAccountType", 805306368),
               ("primaryGroupID", 513), ("pwdLastSet", 133500000000000000), ("accountExpires", 9223372036854775807),
               ("lastLogonTimestamp", 133600000000000000), ("badPwdCount", 0),
               ("userPassword", "Lordalin-Test1"), ("nTSecurityDescriptor", ADMINS_SD)] + extra)

computers = [  # cn, uac, os, parent, rid
    ("DC1", 532480, "Windows Server 2022 Datacenter", "OU=Domain Controllers", 1000),
    ("CA1", 4096, "Windows Server 2022 Standard", "OU=Servers", 1101),
    ("CA2", 4096, "Windows Server 2019 Standard", "OU=Servers", 1102),
    ("WEB1", 4096, "Windows Server 2022 Standard", "OU=Servers", 1103),
    ("WS01", 4096, "Windows 11 Enterprise", "CN=Computers", 1104),
]
for cn, uac, os_name, parent, rid in computers:
    host = cn.lower() + ".lordalin.test"
    entry(f"CN={cn},{parent},{BASE}",
          [("objectClass", ["top", "person", "organizationalPerson", "user", "computer"]), ("cn", cn), ("name", cn),
           ("sAMAccountName", cn + "$"), ("dNSHostName", host), ("objectSid", sid_bytes(dsid(rid))),
           ("userAccountControl", uac), ("sAMAccountType", 805306369), ("primaryGroupID", 516 if uac & 8192 else 515),
           ("operatingSystem", os_name), ("servicePrincipalName", [f"HOST/{host}", f"HOST/{cn}"]),
           ("pwdLastSet", 133500000000000000), ("nTSecurityDescriptor", ADMINS_SD)])
entry(f"CN=gmsa-web,OU=Service Accounts,{BASE}",
      [("objectClass", ["top", "person", "organizationalPerson", "user", "computer", "msDS-GroupManagedServiceAccount"]),
       ("cn", "gmsa-web"), ("name", "gmsa-web"), ("sAMAccountName", "gmsa-web$"), ("objectSid", sid_bytes(dsid(1109))),
       ("userAccountControl", 4096), ("dNSHostName", "gmsa-web.lordalin.test"), ("msDS-ManagedPasswordInterval", 30),
       ("msDS-GroupMSAMembership", sd("S-1-5-32-544", "S-1-5-32-544", [ace(dsid(1103), 0x000F01FF)])),
       ("servicePrincipalName", "HTTP/web1.lordalin.test:8443")])

U = lambda cn, parent="CN=Users": f"CN={cn},{parent},{BASE}"
groups = [  # cn, rid, parent, groupType, members
    ("Domain Admins", 512, "CN=Users", -2147483646, [U("Administrator")]),
    ("Domain Users", 513, "CN=Users", -2147483646, [U("Administrator"), U("PKI Admin", "OU=Staff"),
                                                    U("Alice Martin", "OU=Staff"), U("Bob Durand", "OU=Staff")]),
    ("Domain Computers", 515, "CN=Users", -2147483646, [U("CA1", "OU=Servers"), U("CA2", "OU=Servers"),
                                                        U("WEB1", "OU=Servers"), U("WS01", "CN=Computers")]),
    ("Domain Controllers", 516, "CN=Users", -2147483646, [U("DC1", "OU=Domain Controllers")]),
    ("Cert Publishers", 517, "CN=Users", -2147483644, [U("CA1", "OU=Servers"), U("CA2", "OU=Servers")]),
    ("Schema Admins", 518, "CN=Users", -2147483640, [U("Administrator")]),
    ("Enterprise Admins", 519, "CN=Users", -2147483640, [U("Administrator")]),
    ("Group Policy Creator Owners", 520, "CN=Users", -2147483646, [U("Administrator")]),
    ("PKI Operators", 1111, "OU=Groups", -2147483646, [U("Alice Martin", "OU=Staff")]),
    ("PKI Admins", 1110, "OU=Groups", -2147483646, [U("PKI Admin", "OU=Staff"), U("PKI Operators", "OU=Groups")]),
    ("PKI Auditors", 1112, "OU=Groups", -2147483646, [U("Bob Durand", "OU=Staff")]),
    ("PKI Enrollment Agents", 1113, "OU=Groups", -2147483646, []),
    ("PKI Web Servers", 1114, "OU=Groups", -2147483646, [U("WEB1", "OU=Servers")]),
]
# Groups are written members-first so that each member exists when its group is added.
order = sorted(groups, key=lambda g: 0 if g[0] == "PKI Operators" else 1)
for cn, rid, parent, gtype, members in order:
    attrs = [("objectClass", ["top", "group"]), ("cn", cn), ("name", cn), ("sAMAccountName", cn),
             ("objectSid", sid_bytes(dsid(rid))), ("groupType", gtype),
             ("sAMAccountType", 268435456),
             ("nTSecurityDescriptor", ADMINS_SD)]
    if members:
        attrs.append(("member", members))
    entry(U(cn, parent), attrs)
entry(f"CN=Administrators,CN=Builtin,{BASE}",
      [("objectClass", ["top", "group"]), ("cn", "Administrators"), ("name", "Administrators"),
       ("sAMAccountName", "Administrators"), ("objectSid", sid_bytes("S-1-5-32-544")), ("groupType", -2147483643),
       ("member", [U("Administrator"), U("Domain Admins"), U("Enterprise Admins")])])

# ── Configuration partition ─────────────────────────────────────────────────
container(CONFIG, "configuration")
container("CN=Schema," + CONFIG, "dMD")
container("CN=Partitions," + CONFIG)
entry("CN=LORDALIN,CN=Partitions," + CONFIG, [("objectClass", ["top", "crossRef"]), ("cn", "LORDALIN"),
                                             ("nCName", BASE), ("nETBIOSName", "LORDALIN"), ("systemFlags", 3)])
container("CN=Services," + CONFIG)
container(PKS)
for c in ["AIA", "CDP", "Certification Authorities", "Enrollment Services", "Certificate Templates", "KRA", "OID"]:
    container(f"CN={c},{PKS}")

CAS = [("LORDALIN-CA1", "ca1.lordalin.test"), ("LORDALIN-CA2", "ca2.lordalin.test")]
certs = {name: read_file(name + ".cer") for name, _ in CAS}
crls = {name: read_file(name + ".crl") for name, _ in CAS}
for name, host in CAS:
    cert = [certs[name]] if certs[name] else []
    entry(f"CN={name},CN=AIA,{PKS}", [("objectClass", ["top", "certificationAuthority"]), ("cn", name), ("name", name),
                                      ("cACertificate", cert), ("crossCertificatePair", [])])
    entry(f"CN={name},CN=Certification Authorities,{PKS}",
          [("objectClass", ["top", "certificationAuthority"]), ("cn", name), ("name", name), ("cACertificate", cert)])
    short = host.split(".")[0].upper()
    entry(f"CN={short},CN=CDP,{PKS}", [("objectClass", ["top", "container"]), ("cn", short), ("name", short)])
    entry(f"CN={name},CN={short},CN=CDP,{PKS}",
          [("objectClass", ["top", "cRLDistributionPoint"]), ("cn", name), ("name", name),
           ("certificateRevocationList", [crls[name]] if crls[name] else [])])
entry(f"CN=NTAuthCertificates,{PKS}", [("objectClass", ["top", "certificationAuthority"]), ("cn", "NTAuthCertificates"),
                                       ("name", "NTAuthCertificates"),
                                       ("cACertificate", [certs[n] for n, _ in CAS if certs[n]])])

FOREST_OID = "1.3.6.1.4.1.311.21.8.4471297.12587543.9145062.3104271.15123740.35"
EKU_CLIENT, EKU_SERVER, EKU_EFS, EKU_EMAIL = "1.3.6.1.5.5.7.3.2", "1.3.6.1.5.5.7.3.1", "1.3.6.1.4.1.311.10.3.4", "1.3.6.1.5.5.7.3.4"
CSP = ["1,Microsoft Enhanced Cryptographic Provider v1.0", "2,Microsoft Base Cryptographic Provider v1.0"]
DU, DC_, DCOMP, AU = dsid(513), dsid(516), dsid(515), "S-1-5-11"


def tmpl_sd(*extra):
    return sd(dsid(519), dsid(519), [ace(dsid(512), FULL), ace(dsid(519), FULL), ace(AU, READ)] + list(extra))


templates = [
    # cn, display, schema, minor, flags, enroll, pkflag, nameflag, ekus, days, keyusage, sd, oid suffix, extra
    # (built-in templates sit under the forest root's .1 arc, custom ones under two random numbers, as AD makes them)
    ("User", "User", 1, 0, 66106, 41, 16, -1509949440, [EKU_EFS, EKU_EMAIL, EKU_CLIENT], 365, b"\xa0\x00",
     tmpl_sd(ace(DU, CONTROL_ACCESS, ENROLL)), "1.1", []),
    ("Machine", "Computer", 1, 0, 131680, 0, 0, 402653184, [EKU_CLIENT, EKU_SERVER], 365, b"\xa0\x00",
     tmpl_sd(ace(DCOMP, CONTROL_ACCESS, ENROLL)), "1.14", []),
    ("WebServer", "Web Server", 1, 1, 66113, 0, 0, 1, [EKU_SERVER], 730, b"\xa0\x00",
     tmpl_sd(ace(dsid(1114), CONTROL_ACCESS, ENROLL)), "1.28", []),
    ("DomainController", "Domain Controller", 2, 0, 164461, 38, 0, 419430400, [EKU_CLIENT, EKU_SERVER], 365, b"\xa0\x00",
     tmpl_sd(ace(DC_, CONTROL_ACCESS, ENROLL), ace(DC_, CONTROL_ACCESS, AUTOENROLL)), "1.15", []),
    ("SubCA", "Subordinate Certification Authority", 1, 0, 66257, 0, 16, 1, [], 1825, b"\x86\x00",
     tmpl_sd(), "1.18", [("pKIMaxIssuingDepth", -1)]),
    ("LordalinWebServer", "Lordalin Web Server", 2, 3, 131649, 8, 16842768, 1, [EKU_SERVER], 365, b"\xa0\x00",
     tmpl_sd(ace(dsid(1114), CONTROL_ACCESS, ENROLL), ace(dsid(1114), CONTROL_ACCESS, AUTOENROLL)),
     "13579246.2468013", [("msPKI-Supersede-Templates", "WebServer")]),
    ("LordalinUserAuth", "Lordalin User Authentication", 2, 1, 131642, 41, 16842752, 1, [EKU_CLIENT], 365, b"\xa0\x00",
     tmpl_sd(ace(DU, CONTROL_ACCESS, ENROLL), ace(AU, WRITE_PROP)),
     "13579246.2468014", [("msPKI-Certificate-Application-Policy", EKU_CLIENT)]),
]
for cn, disp, schema, minor, flags, enroll, pkflag, nameflag, ekus, days, ku, tsd, oidsfx, extra in templates:
    attrs = [("objectClass", ["top", "pKICertificateTemplate"]), ("cn", cn), ("name", cn), ("displayName", disp),
             ("flags", flags), ("revision", 100 if schema > 1 else 4), ("msPKI-Template-Schema-Version", schema),
             ("msPKI-Template-Minor-Revision", minor), ("msPKI-Enrollment-Flag", enroll),
             ("msPKI-Private-Key-Flag", pkflag), ("msPKI-Certificate-Name-Flag", nameflag),
             ("msPKI-Minimal-Key-Size", 2048), ("msPKI-RA-Signature", 0), ("pKIMaxIssuingDepth", 0),
             ("pKIExpirationPeriod", period(days)), ("pKIOverlapPeriod", period(42)), ("pKIKeyUsage", ku),
             ("pKIDefaultCSPs", CSP if schema == 1 else []), ("pKICriticalExtensions", "2.5.29.15"),
             ("msPKI-Cert-Template-OID", FOREST_OID + "." + oidsfx), ("nTSecurityDescriptor", tsd)]
    if ekus:
        attrs.append(("pKIExtendedKeyUsage", ekus))
    entry(f"CN={cn},CN=Certificate Templates,{PKS}", attrs + extra)

for name, host in CAS:
    published = ["User", "Machine", "WebServer", "DomainController", "SubCA", "LordalinWebServer", "LordalinUserAuth"] \
        if name.endswith("1") else ["User", "Machine", "LordalinWebServer"]
    entry(f"CN={name},CN=Enrollment Services,{PKS}",
          [("objectClass", ["top", "pKIEnrollmentService"]), ("cn", name), ("name", name), ("displayName", name),
           ("dNSHostName", host), ("flags", 10), ("certificateTemplates", published),
           ("cACertificateDN", f"CN={name}, DC=lordalin, DC=test"),
           ("cACertificate", [certs[name]] if certs[name] else []), ("nTSecurityDescriptor", ADMINS_SD)])

oids = [  # cn, oid, display, flags(1 template, 2 issuance policy, 3 application policy), group link
    ("35.5D1F0A2B3C4D5E6F708192A3B4C5D6E7", FOREST_OID, "Lordalin forest OID root", 0, None),
    ("13579246.2468013.1A2B3C4D5E6F", FOREST_OID + ".13579246.2468013", "Lordalin Web Server", 1, None),
    ("13579246.2468014.2B3C4D5E6F7A", FOREST_OID + ".13579246.2468014", "Lordalin User Authentication", 1, None),
    ("400.3C4D5E6F7A8B", FOREST_OID + ".400", "Lordalin High Assurance", 2, U("PKI Admins", "OU=Groups")),
    ("401.4D5E6F7A8B9C", FOREST_OID + ".401", "Lordalin Medium Assurance", 2, None),
]
for cn, oid, disp, oflags, link in oids:
    attrs = [("objectClass", ["top", "msPKI-Enterprise-Oid"]), ("cn", cn), ("name", cn), ("displayName", disp),
             ("msPKI-Cert-Template-OID", oid), ("flags", oflags)]
    if link:
        attrs.append(("msDS-OIDToGroupLink", link))
    entry(f"CN={cn},CN=OID,{PKS}", attrs)

# An attribute given an empty value list is left out of its entry.
print("\n".join(out))
