/*
 * Returns the help text for a named topic: one static switch expression maps each known topic name
 * to a fixed block of text written as a raw string literal. Each block starts with a "#" heading
 * and uses "##" subheadings, bullet characters and indented command samples. The method reads and
 * changes no state, so callers can use it from any place and in any order. A name that matches no
 * arm still gets a short placeholder page rather than an exception or null.
 */
using System.Windows.Forms;

namespace Lordalin;

public partial class MainForm : Form
{
    /// <summary>
    /// Topic names are matched by exact, case-sensitive string equality, so a caller must pass the
    /// key exactly as written here, including the em dash and spaces in names such as "Controls —
    /// CA"; "controls — ca" or a trailing space falls to the final discard arm. A null topic
    /// matches no constant arm and also lands there. The raw literals' closing quotes sit at column
    /// zero, so no leading indentation is stripped and no trailing newline follows the last line.
    /// Their braces, such as {GUID}, stay literal text. Only the fallback is interpolated: "Foo"
    /// yields "# Foo", a blank line, then the no-content sentence.
    /// </summary>
    private static string GetHelpContent(string topic) => topic switch
    {
        "Getting Started" => """
# Getting Started
Lordalin stands for Trusted Reporting & Unified Validation for ADCS Lifecycle Deployment — a name that describes exactly what this tool does. Trusted reporting means every assessment, finding, and export is structured, reproducible, and audit-ready. Unified validation means all of your CA servers, certificate templates, IIS endpoints, NDES configuration, and Group Policy settings are evaluated through a single consistent framework. ADCS Lifecycle Deployment reflects the full scope of the tool: from initial health checks and security assessments to remediation tracking, disaster recovery documentation, and operational day-to-day management. Lordalin brings all of these capabilities into a single Windows-native console purpose-built for Microsoft Active Directory Certificate Services.

## Main Tabs
• Operations — Certificate finder, end-of-life cert management, pending/failed requests, template management, PKI groups, scheduled tasks, CA statistics, and health monitoring
• Shortcuts — Quick-access certificate search and common tasks
• Assessment — Operational readiness overview, accepted risks, archive, survey, and detailed snapshots of DCs, IIS CEPS/CEWS endpoints, and NDES servers
• Logs — Queryable audit log of all actions performed by this application
• Settings — User preferences, application configuration, PKI server and group lists, security (TOTP/PIN)
• Help — Hub-of-tiles navigation with a search field on the main Help page. Top-level categories (Setup, Operations, Assessment, Settings) appear as main tiles; clicking one drills into child tiles for individual topics. The search box supports * (wildcard), & (AND), + (OR) — identical rules to the Assessment results filter — and matches against topic names and bodies. Navigate back up the hierarchy by clicking any breadcrumb link at the top of the page.

## First-Time Setup
1. Run the application as Administrator at least once to set registry permissions for non-admin users
2. Open Settings → App Settings (PIN required) → PKI Servers
3. Click Scan AD to automatically discover CA servers, or use Add from OU… to populate servers from a specific OU subtree
4. Use the Detect Roles button to automatically probe each server and assign the correct role (CA, Root CA, Issuing CA, OCSP, CDP, CEWS, CEPS, NDES, MGMT, DB)
5. Manually add any additional servers (CEPS, CEWS, NDES, OCSP, DB) using the server name field and role selector, or adjust roles directly in the table by clicking the Role cell
6. Open Settings → App Settings → PKI Groups and add all AD groups that have delegated authority over PKI operations — check the box next to each group to mark it for risk assessment filtering
7. Configure SMTP in Settings → App Settings → Email / SMTP if email notifications for declined requests or end-of-life certificate alerts are needed
8. Optionally register TOTP authenticator app users in Settings → App Settings → Security to allow one-time codes in place of PIN for all PIN-protected operations

## Licensing
Lordalin requires a license for all environments. Two tiers are available:
• Personal / Lab — For non-commercial use. Contact admin@vendor.example to request a Personal / Lab license.
• Enterprise — Required for any production or business environment. Purchase at https://product.example or contact admin@vendor.example.
All installations run in a 30-day evaluation period from first launch. During evaluation, all features are fully available except documentation and reports. An amber banner indicates evaluation mode and shows the days remaining. Sample reports are available at https://product.example. After 30 days, all operations are locked until an activation code is entered.
ℹ See Help → Licensing and Help → EULA for full terms.

## Connecting to an Existing Database
If your organisation already has a Lordalin database (SQL Server, MySQL, or PostgreSQL) from a previous deployment, a new Lordalin installation can connect to it and inherit all settings, audit history, assessment data, accepted risks, templates, and scheduled task configurations instantly — no manual reconfiguration needed.

### Steps
1. Install Lordalin on the new machine and launch it once as Administrator to seed the registry
2. Navigate to Settings → App Settings → Database
3. Change the Database engine from SQLite to your target (e.g. SQL Server)
4. Enter the connection details:
   • Server / Host — the FQDN of your database server (e.g. db01.yourdomain.com)
   • Port — leave blank for the default (1433 for SQL Server)
   • Database — the Lordalin database name (e.g. Lordalin)
5. Select your Authentication mode:
   • **SQL Authentication** — enter username and password
   • **Windows Auth — Current User** — uses your logged-in Windows identity
   • **Windows Auth — Service Account** — enter a gMSA or domain service account (e.g. YOURDOMAIN\gMSA-Lordalin$)
6. Click **Test Connection** to verify connectivity
7. Click **Save & Apply** — Lordalin will prompt to restart
8. After restart, all settings from the database are loaded automatically

ℹ The new installation only needs the database connection details in the local registry. Everything else — organisation info, scheduled task names, retention policies, CA sync configuration, accepted risks, audit logs, assessment history — is read directly from the shared database.

ℹ If this is a replacement for a decommissioned server, no data migration is needed. The database already contains everything. If you are setting up a second concurrent Lordalin instance pointing at the same database, both installations will share the same data in real time.

### What About the Built-in SQLite Database?
By default, Lordalin uses a local encrypted SQLite database. This is ideal for single-server environments and evaluation. For environments with multiple CAs, multiple administrators, or where disaster recovery of the management server is a concern, Lordalin recommends moving to an external database. See Help → Setup → SQL Server Setup for a step-by-step installation guide, or Help → Setup → gMSA Service Account for secure authentication configuration.

## Requirements
• Windows 10/11 or Windows Server 2016 or later
• RSAT Active Directory tools installed
• Network access to CA servers (RPC/DCOM — TCP 135 + dynamic high ports)
• Read access to Active Directory (LDAP TCP 389)
• For privileged CA operations (approve/deny/publish): Certificate Manager role on the CA and Write on the AD enrollment services object
""",

        "Role Groups" => """
# Role Groups
Lordalin and ADCS management tasks require specific rights in Active Directory and on the CA servers themselves. These rights should be delegated to dedicated role-based security groups — not assigned to individual user accounts, and not fulfilled by Domain Admin membership.

⚠ Domain Admin is a highly privileged account that grants unrestricted access to the entire domain. Using Domain Admin to run Lordalin or manage ADCS is over-privileged and violates least-privilege principles. A compromised Domain Admin account that has interacted with CA servers is a critical security incident. Use the dedicated PKI groups below instead.

## Recommended Group Structure

### PKI Admins
Purpose: Full administrative control of the ADCS infrastructure.
Typical members: PKI team leads, senior infrastructure engineers.
Rights required:
• Local Administrators on all CA servers
• CA Administrator role on each CA (certsrv → CA Properties → Security)
• Certificate Manager role on each CA (certsrv → CA Properties → Security)
• Full Control on CN=Public Key Services,CN=Services,CN=Configuration,DC=… (and all child objects)
• Write on CN=Certificate Templates,CN=Public Key Services,… (create, modify, delete templates)
• Write on CN=NTAuthCertificates,CN=Public Key Services,… (publish enterprise CA certs)
• Write on CN=OID,CN=Public Key Services,… (register custom policy OIDs)
• Enroll on any certificate templates used for PKI admin operations (e.g. CA Exchange, OCSP)

### PKI Operators
Purpose: Day-to-day CA operations — approve/deny requests, manage CRLs, monitor health.
Typical members: helpdesk tier-2, operations centre.
Rights required:
• Certificate Manager role on each CA (allows issue, deny, revoke, view requests)
• Member of local Event Log Readers on each CA (for event log monitoring)
• Read on CA registry key (HKLM\SYSTEM\CurrentControlSet\Services\CertSvc\Configuration) for operational reporting
• Write permission on CRL / AIA file-share or IIS virtual directory if responsible for manual CRL publishing

### PKI Auditors
Purpose: Read-only access to assess the PKI environment and review configuration.
Typical members: security assessors, compliance team, the Windows account used to run Lordalin.
Rights required:
• Read on HKLM\SYSTEM\CurrentControlSet\Services\CertSvc\Configuration on each CA
• Read on HKLM\SOFTWARE on each CA (NDES, IIS site detection)
• Member of local Event Log Readers on each CA (for CA event log access)
• Read on CN=Public Key Services,CN=Services,CN=Configuration,DC=… (template and enrollment service enumeration)
• DCOM/RPC network access to CA servers (TCP 135 + dynamic high ports)
• Read access to SYSVOL (GPO-linked autoenrollment and template policy assessment)
• No Certificate Manager or CA Administrator role required

ℹ Lordalin runs as the currently logged-on Windows account. That account needs PKI Auditors-level rights for read-only assessment, PKI Operators-level rights to approve/deny/revoke, and PKI Admins-level rights to publish CRLs, modify templates, or perform CA administration.


## Step 1 — Create the Groups in Active Directory

Create each group as a Global Security group. Adjust the OU path for your domain:

  $ou = 'OU=PKI,OU=Service Groups,DC=contoso,DC=com'
  New-ADGroup -Name 'PKI Admins'    -GroupScope Global -GroupCategory Security -Path $ou
  New-ADGroup -Name 'PKI Operators' -GroupScope Global -GroupCategory Security -Path $ou
  New-ADGroup -Name 'PKI Auditors'  -GroupScope Global -GroupCategory Security -Path $ou


## Step 2 — Delegate Rights on Each CA Server

Run on each CA server as a local Administrator. Replace CONTOSO with your NetBIOS domain name.

### 2a — CA Roles (certsrv MMC)
1. Open Certification Authority (certsrv.msc) on the CA
2. Right-click the CA name → Properties → Security tab
3. Add PKI Admins:    grant CA Administrator + Certificate Manager (Allow)
4. Add PKI Operators: grant Certificate Manager (Allow)
5. Add PKI Auditors:  grant Read (Allow)

### 2b — Registry Read (PKI Auditors and PKI Operators)
Required for Lordalin to read CA configuration without local admin rights.
Run on each CA (as Admin), once for each group:

  foreach ($grp in @('CONTOSO\PKI Auditors','CONTOSO\PKI Operators')) {
      $path = 'HKLM:\SYSTEM\CurrentControlSet\Services\CertSvc\Configuration'
      $acl  = Get-Acl $path
      $rule = New-Object System.Security.AccessControl.RegistryAccessRule(
                  $grp, 'ReadKey', 'ContainerInherit,ObjectInherit', 'None', 'Allow')
      $acl.AddAccessRule($rule)
      Set-Acl $path $acl
      Write-Host "Granted ReadKey on CertSvc\Configuration to $grp"
  }

To also grant SOFTWARE read access (needed for NDES and IIS detection by Lordalin):

  foreach ($grp in @('CONTOSO\PKI Auditors','CONTOSO\PKI Operators')) {
      $path = 'HKLM:\SOFTWARE'
      $acl  = Get-Acl $path
      $rule = New-Object System.Security.AccessControl.RegistryAccessRule(
                  $grp, 'ReadKey', 'ContainerInherit,ObjectInherit', 'None', 'Allow')
      $acl.AddAccessRule($rule)
      Set-Acl $path $acl
      Write-Host "Granted ReadKey on SOFTWARE to $grp"
  }

### 2c — Event Log Readers (PKI Auditors, PKI Operators)
Required to read the CA Application event log for health and backup-event checks.
Run on each CA server:

  Add-LocalGroupMember -Group 'Event Log Readers' -Member 'CONTOSO\PKI Auditors'
  Add-LocalGroupMember -Group 'Event Log Readers' -Member 'CONTOSO\PKI Operators'

### 2d — DCOM / Remote Activation (PKI Auditors)
Required for Lordalin to query the CA via ICertAdmin2 (certutil / COM interface).
Run on each CA server:

  # Open Component Services → Computers → My Computer → DCOM Config
  # Locate 'CertSrv Request' (or 'Certificate Authority') → right-click → Properties
  # Security tab → Launch and Activation Permissions → Edit
  # Add CONTOSO\PKI Auditors: Allow Remote Launch + Allow Remote Activation

Or via PowerShell (sets custom DCOM security on the CertSvc CLSID):

  # First: get the CLSID for CertSrv
  $clsid = (Get-ItemProperty 'HKLM:\SOFTWARE\Classes\CertificateAuthority.Request\CLSID').'(default)'
  Write-Host "CertSrv CLSID: $clsid"
  # Then grant remote launch/activation via Component Services MMC for that CLSID
  # (PowerShell DCOM ACL editing requires custom binary SDDL — use the GUI for reliability)

### 2e — Windows Firewall (on CA servers)
Lordalin connects to CA servers using RPC/DCOM. Ensure the following inbound rules are enabled on each CA:

  # Enable the built-in DCOM / RPC inbound rules:
  Enable-NetFirewallRule -DisplayGroup 'COM+ Network Access'
  Enable-NetFirewallRule -DisplayGroup 'Remote Event Log Management'
  Enable-NetFirewallRule -DisplayGroup 'Windows Management Instrumentation (WMI)'

  # Or create a scoped rule allowing only the Lordalin host (recommended):
  $lordalinHost = '10.0.0.50'   # replace with the IP of the machine running Lordalin
  New-NetFirewallRule -DisplayName 'Lordalin RPC-DCOM Inbound' `
      -Direction Inbound -Protocol TCP -LocalPort 135 `
      -RemoteAddress $lordalinHost -Action Allow
  # Dynamic high ports (49152–65535) must also be allowed for DCOM callbacks.
  # The COM+ Network Access rule group covers both the endpoint mapper (135) and dynamic ports.


## Step 3 — Delegate Rights in Active Directory

Run from any domain-joined workstation with AD PowerShell and Domain Admin (or equivalent Write on the Configuration partition). Replace DC=contoso,DC=com with your domain DN.

### 3a — Public Key Services Container (all sub-containers)

  $pks     = 'CN=Public Key Services,CN=Services,CN=Configuration,DC=contoso,DC=com'
  $admins  = 'CONTOSO\PKI Admins'
  $auditors= 'CONTOSO\PKI Auditors'

  # PKI Admins — Full Control, inherited by all child objects
  dsacls $pks /G "$($admins):GA" /I:T

  # PKI Auditors — Read (list, read properties, read sub-objects), inherited
  dsacls $pks /G "$($auditors):GR" /I:T

### 3b — NTAuthCertificates (PKI Admins only)
Required to publish new enterprise CA certificates to the forest NTAuth store:

  $nta = 'CN=NTAuthCertificates,CN=Public Key Services,CN=Services,CN=Configuration,DC=contoso,DC=com'
  dsacls $nta /G "CONTOSO\PKI Admins:GA"

### 3c — Certificate Templates (PKI Admins)
Template objects are child objects of the Public Key Services container. The Step 3a grant covers these if /I:T (inherit) is used. Verify explicitly:

  $tmpl = 'CN=Certificate Templates,CN=Public Key Services,CN=Services,CN=Configuration,DC=contoso,DC=com'
  dsacls $tmpl /G "CONTOSO\PKI Admins:GA" /I:T

### 3d — Enrollment Services Container (PKI Admins)
Required to modify the CA enrollment services object (e.g. change flags, publish CRL):

  $es = 'CN=Enrollment Services,CN=Public Key Services,CN=Services,CN=Configuration,DC=contoso,DC=com'
  dsacls $es /G "CONTOSO\PKI Admins:GA" /I:T

### 3e — OID Container (PKI Admins — optional, for custom policy OIDs)

  $oid = 'CN=OID,CN=Public Key Services,CN=Services,CN=Configuration,DC=contoso,DC=com'
  dsacls $oid /G "CONTOSO\PKI Admins:GA" /I:T

### 3f — KRA Container (PKI Admins — required if key archival / recovery is in use)

  $kra = 'CN=KRA,CN=Public Key Services,CN=Services,CN=Configuration,DC=contoso,DC=com'
  dsacls $kra /G "CONTOSO\PKI Admins:GA" /I:T

### 3g — GPO Delegation (PKI Admins — required for autoenrollment and template deployment GPOs)
Use the Group Policy Management Console (GPMC) or PowerShell to delegate Edit rights:

  # Example: grant PKI Admins Edit on the 'PKI Autoenrollment' GPO
  $gpo = Get-GPO -Name 'PKI Autoenrollment'
  Set-GPPermissions -Guid $gpo.Id -TargetName 'PKI Admins' -TargetType Group `
      -PermissionLevel GpoEditDeleteModifySecurity


## Step 4 — Verify the Delegation

### Verify CA role assignment (run as a member of PKI Auditors):

  certutil -ping          # should report ICertRequest2 interface available
  certutil -cainfo        # should return CA name and type without error

### Verify registry read (run as PKI Auditors):

  Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Services\CertSvc\Configuration'
  # Should return CA name, database path, etc. without access denied.

### Verify Event Log read (run as PKI Auditors):

  Get-WinEvent -LogName Application -MaxEvents 5 -ComputerName <CA server>
  # Should return events without 'PermissionDenied'.

### Verify AD read (run as PKI Auditors):

  Get-ADObject -SearchBase 'CN=Certificate Templates,CN=Public Key Services,CN=Services,CN=Configuration,DC=contoso,DC=com' `
               -Filter * -Properties DisplayName | Select DisplayName
  # Should list all certificate templates.

### Verify PKI Admins can modify a template (test in a lab first):

  Set-ADObject -Identity 'CN=User,CN=Certificate Templates,...' -Replace @{flags=0x20}
  # Should succeed without access denied.


## Step 5 — Add Groups to Lordalin

Once created and delegated, add each group to Settings → App Settings → PKI Groups.
• Enable the 'Role Group' checkbox for each PKI group — Lordalin uses this flag to cross-reference membership during risk assessment and to highlight privilege-related findings.
• Non-role groups (e.g. certificate requester groups, department groups) can be added without the Role Group flag for membership visibility only.
""",

        "gMSA Service Account" => """
# Group Managed Service Account (gMSA)

Lordalin recommends using a Group Managed Service Account (gMSA) as the service identity for connecting to external databases and for Lordalin background services such as CA Database Sync.

## Why Use a gMSA?

• **No password management** — Active Directory automatically rotates the gMSA password every 30 days. There are no credentials to store, rotate, or risk exposure of.
• **Kerberos authentication** — gMSA uses native Windows Kerberos tickets, eliminating SQL passwords from configuration files, registry entries, and memory.
• **Least privilege** — A dedicated gMSA can be scoped to only the servers and resources Lordalin needs, without sharing credentials with other services or users.
• **Audit trail** — All database and CA access is attributed to a named AD account, not a generic service or local system. This simplifies compliance and forensic investigations.
• **Eliminates credential theft risk** — Unlike standard service accounts, gMSA passwords cannot be extracted by administrators or attackers with local access because the password is never exposed in a retrievable form.
• **Consistent identity** — The same gMSA is used for both the SQL Server database connection and the CA Sync background service, ensuring a single, traceable identity across all Lordalin operations.

## Prerequisites

• Active Directory domain functional level: Windows Server 2012 or later
• A KDS Root Key must exist in the domain (required for gMSA password generation)
• The Microsoft Key Distribution Service must be running on at least one domain controller

## Step 1 — Create the KDS Root Key (if not already present)

Run on a domain controller (Domain Admin):

  # Check if a KDS Root Key exists:
  Get-KdsRootKey

  # If empty, create one (takes effect after 10 hours for replication):
  Add-KdsRootKey -EffectiveImmediately

  # For lab/test environments only — skip the 10-hour wait:
  Add-KdsRootKey -EffectiveTime ((Get-Date).AddHours(-10))


## Step 2 — Create the gMSA

  $name    = 'gMSA-Lordalin'
  $dns     = 'gMSA-Lordalin.example.com'
  $servers = @('LORDALIN-SVR$', 'SQLDB-SVR$')   # computer accounts allowed to retrieve the password

  New-ADServiceAccount -Name $name `
      -DNSHostName $dns `
      -PrincipalsAllowedToRetrieveManagedPassword $servers `
      -Enabled $true

ℹ Replace LORDALIN-SVR$ and SQLDB-SVR$ with the actual computer accounts of your Lordalin server and SQL Server. Both machines must be listed because both need to authenticate as the gMSA.


## Step 3 — Verify the gMSA on Each Server (Optional)

You can optionally verify that each server can retrieve the gMSA password. This requires the RSAT-AD-PowerShell module:

  # Install RSAT AD PowerShell tools (if not already present):
  Install-WindowsFeature RSAT-AD-PowerShell

  # Test that the server can retrieve the gMSA password:
  Test-ADServiceAccount -Identity gMSA-Lordalin
  # Should return True

ℹ The Lordalin management server typically already has RSAT tools installed. If you run this on the database server, consider removing RSAT-AD-PowerShell afterwards to keep the attack surface minimal:

  Remove-WindowsFeature RSAT-AD-PowerShell


## Step 4 — Grant 'Log on as a Service' on the Lordalin Server

Required when the CA Database Sync background service is enabled:

  # Open Local Security Policy (secpol.msc) on the Lordalin server
  # Navigate to: Local Policies → User Rights Assignment → Log on as a service
  # Add: EXAMPLE\gMSA-Lordalin$

Or via PowerShell (secedit):

  secedit /export /cfg C:\Temp\secpol.cfg
  # Edit C:\Temp\secpol.cfg — append EXAMPLE\gMSA-Lordalin$ to the SeServiceLogonRight line
  secedit /configure /db C:\Temp\secedit.sdb /cfg C:\Temp\secpol.cfg /areas USER_RIGHTS


## Step 5 — Grant SQL Server Access

On the SQL Server instance that hosts the Lordalin database:

  -- Create the login for the gMSA
  CREATE LOGIN [EXAMPLE\gMSA-Lordalin$] FROM WINDOWS;

  -- Grant access to the Lordalin database
  USE [LordalinDB];
  CREATE USER [EXAMPLE\gMSA-Lordalin$] FOR LOGIN [EXAMPLE\gMSA-Lordalin$];
  ALTER ROLE db_datareader ADD MEMBER [EXAMPLE\gMSA-Lordalin$];
  ALTER ROLE db_datawriter ADD MEMBER [EXAMPLE\gMSA-Lordalin$];
  GRANT CREATE TABLE TO [EXAMPLE\gMSA-Lordalin$];


## Step 6 — Grant Read Access to CA Databases

The gMSA needs to query each CA's certificate database via certutil (RPC/DCOM). By default, Authenticated Users have Read access. If your CAs are hardened:

  # On each CA server — add the gMSA to the local 'Certificate Service DCOM Access' group:
  Add-LocalGroupMember -Group 'Certificate Service DCOM Access' -Member 'EXAMPLE\gMSA-Lordalin$'

  # And ensure DCOM Remote Launch/Activation is granted (see Role Groups → Step 2d)


## Step 7 — Configure in Lordalin

1. Navigate to Settings → App Settings → Database
2. Select SQL Server as the database engine
3. Set Authentication to **Windows Auth — Service Account**
4. Enter the gMSA account name: EXAMPLE\gMSA-Lordalin$
   (the password field will automatically grey out — gMSA passwords are managed by AD)
5. Click Test Connection to verify
6. If CA Database Sync is enabled, the Lordalin CA Sync service will run under this same gMSA identity

ℹ The trailing $ in the account name (e.g. gMSA-Lordalin$) is required — it identifies the account as a managed service account. Lordalin automatically detects gMSA accounts by this suffix.
""",

        "SQL Server Setup" => """
# SQL Server Setup for Lordalin
Because PKI engineers have spent their careers perfecting certificate chains, CRL distribution points, and key ceremonies — and definitely not writing SELECT statements — here is a straightforward guide to standing up a SQL Server instance for Lordalin.

This guide covers a minimal SQL Server 2022 Express installation on Windows Server Core, hardened with TLS encryption, gMSA authentication, and login auditing. Adjust paths, names, and templates to match your environment.

## What You Will Need
• Windows Server (Core or Desktop Experience) joined to your domain
• SQL Server 2022 Express installation media (or Developer/Standard edition)
• A dedicated data drive (e.g. E:\DB) — avoid placing database files on the OS drive
• A domain certificate template for server authentication (e.g. your member server template)
• A gMSA created for Lordalin (see Help → Setup → gMSA Service Account)
• An AD security group for SQL Server administrators (e.g. YOURDOMAIN\PKI-DBAdmins)

---

## Step 1 — Install SQL Server Engine

Run from the installation media on the target server. This performs a quiet install with TCP enabled and Named Pipes disabled:

  Setup.exe /ACTION=Install /FEATURES=SQLEngine `
    /INSTANCENAME=MSSQLSERVER `
    /SQLSVCACCOUNT="NT AUTHORITY\NETWORK SERVICE" `
    /SQLSYSADMINACCOUNTS="BUILTIN\Administrators" `
    /TCPENABLED=1 /NPENABLED=0 `
    /IACCEPTSQLSERVERLICENSETERMS /QS

ℹ Replace MSSQLSERVER with a named instance if needed. The /QS flag shows progress without requiring interaction.


## Step 2 — Verify Service and Port

Confirm SQL Server is running and listening on TCP 1433:

  Get-Service MSSQLSERVER
  netstat -ano | findstr 1433

If the port is not listening, verify TCP/IP is enabled in SQL Server Configuration Manager or via registry.


## Step 3 — Open Windows Firewall

Create an inbound firewall rule to allow SQL Server traffic:

  New-NetFirewallRule -DisplayName "SQL Server 1433" `
    -Direction Inbound -Protocol TCP -LocalPort 1433 -Action Allow

ℹ For tighter security, scope the rule to only allow traffic from the Lordalin server IP using -RemoteAddress.


## Step 4 — Bind a Domain Certificate (TLS Encryption)

Bind your domain server certificate to SQL Server via the registry. Replace the thumbprint with your certificate's value:

  $cert = Get-ChildItem Cert:\LocalMachine\My |
    Where-Object { $_.Subject -match 'CN=YOURSERVER' -and $_.NotAfter -gt (Get-Date) } |
    Sort-Object NotAfter -Descending | Select-Object -First 1

  Set-ItemProperty -Path "HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\MSSQL16.MSSQLSERVER\MSSQLServer\SuperSocketNetLib" `
    -Name "Certificate" -Value $cert.Thumbprint.ToLower()

ℹ The registry path includes the SQL Server version (MSSQL16 = SQL 2022). Adjust for your version.


## Step 5 — Grant Private Key Access to the SQL Service

The SQL Server service account must be able to read the certificate's private key:

  $rsaKey  = [System.Security.Cryptography.X509Certificates.RSACertificateExtensions]::GetRSAPrivateKey($cert)
  $keyPath = "C:\ProgramData\Microsoft\Crypto\RSA\MachineKeys\$($rsaKey.Key.UniqueName)"
  $acl     = Get-Acl $keyPath
  $rule    = New-Object System.Security.AccessControl.FileSystemAccessRule(
               "NT Service\MSSQLSERVER", "Read", "Allow")
  $acl.AddAccessRule($rule)
  Set-Acl -Path $keyPath -AclObject $acl


## Step 6 — Enable Force Encryption

Reject any unencrypted connection attempts:

  Set-ItemProperty -Path "HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\MSSQL16.MSSQLSERVER\MSSQLServer\SuperSocketNetLib" `
    -Name "ForceEncryption" -Value 1
  Restart-Service MSSQLSERVER -Force


## Step 7 — Automate Certificate Rebind on Renewal

SQL Server stores the certificate thumbprint in the registry. When the certificate renews, the thumbprint changes and SQL Server will fail to start TLS until the registry is updated.

Create a PowerShell script (e.g. E:\Scripts\RebindSQLCert.ps1) that:
1. Finds the newest valid certificate issued from your server template
2. Grants private key access to the SQL service account
3. Updates the registry thumbprint
4. Restarts SQL Server
5. Writes an Application event log entry for auditing

Then create a Scheduled Task triggered by Event ID 1006 in the CertificateServicesClient-Lifecycle-System/Operational log, filtered to your server certificate template. Run as SYSTEM.

ℹ This ensures SQL Server automatically rebinds the correct certificate on renewal with no manual intervention.


## Step 8 — Create the Lordalin Database

Connect to SQL Server and create the database on your data drive:

  CREATE DATABASE [Lordalin]
  ON PRIMARY (
    NAME = N'Lordalin',
    FILENAME = N'E:\DB\Lordalin.mdf',
    SIZE = 100MB, FILEGROWTH = 50MB)
  LOG ON (
    NAME = N'Lordalin_log',
    FILENAME = N'E:\DB\Lordalin_log.ldf',
    SIZE = 50MB, FILEGROWTH = 25MB);

ℹ Replace E:\DB with your data drive path. Size the files based on the number of CAs and expected audit log volume.


## Step 9 — Configure gMSA Access

Create a Windows login for the gMSA and grant it ownership of the Lordalin database:

  CREATE LOGIN [YOURDOMAIN\your-gmsa$] FROM WINDOWS;
  USE [Lordalin];
  CREATE USER [YOURDOMAIN\your-gmsa$] FOR LOGIN [YOURDOMAIN\your-gmsa$];
  ALTER ROLE db_owner ADD MEMBER [YOURDOMAIN\your-gmsa$];

ℹ The gMSA's PrincipalsAllowedToRetrieveManagedPassword must include the Lordalin server's computer account. Verify with: Test-ADServiceAccount -Identity your-gmsa


## Step 10 — Configure DBA Admin Group

Grant administrative access via an AD security group — never use individual accounts:

  CREATE LOGIN [YOURDOMAIN\PKI-DBAdmins] FROM WINDOWS;
  ALTER SERVER ROLE sysadmin ADD MEMBER [YOURDOMAIN\PKI-DBAdmins];


## Step 11 — Enable Login Auditing

Configure SQL Server Audit to log all authentication attempts:

  CREATE SERVER AUDIT [LoginAudit]
  TO FILE (FILEPATH = 'E:\DB\Audit\', MAXSIZE = 100MB,
    MAX_ROLLOVER_FILES = 10)
  WITH (QUEUE_DELAY = 1000, ON_FAILURE = CONTINUE);
  ALTER SERVER AUDIT [LoginAudit] WITH (STATE = ON);

  CREATE SERVER AUDIT SPECIFICATION [LoginAuditSpec]
  FOR SERVER AUDIT [LoginAudit]
  ADD (SUCCESSFUL_LOGIN_GROUP),
  ADD (FAILED_LOGIN_GROUP)
  WITH (STATE = ON);

To query recent authentication activity:

  SELECT
    CONVERT(varchar(19), event_time, 120) AS [Time],
    action_id AS [Result],
    server_principal_name AS [User],
    client_ip AS [Client IP]
  FROM sys.fn_get_audit_file('E:\DB\Audit\*.sqlaudit', DEFAULT, DEFAULT)
  WHERE event_time > DATEADD(minute, -5, GETUTCDATE())
  ORDER BY event_time DESC;


## Step 12 — Configure Lordalin Connection

In Lordalin, navigate to Settings → App Settings → Database:
1. Set Database engine to **SQL Server**
2. Set Authentication to **Windows Auth — Service Account**
3. Enter the gMSA account name (e.g. YOURDOMAIN\your-gmsa$)
4. Enter Server / Host: your SQL Server FQDN (e.g. db01.yourdomain.com)
5. Enter Database: Lordalin
6. Confirm **Require encrypted connection (TLS / SSL)** is ticked (default). This adds `Encrypt=true;TrustServerCertificate=true` to the connection string Lordalin builds, matching the Force Encryption posture from Step 6. Unticking it switches the connection string to `Encrypt=false` and raises control **DB-001 — Audit DB Connection Encryption** in the next assessment as a self-finding; keep it ticked except for short-lived lab tests.
7. Click **Test Connection** to verify
8. Click **Apply** to save and migrate data if prompted

ℹ TLS encryption is enforced on the SQL Server end (Step 6 / `ForceEncryption=1`) AND requested by Lordalin's connection string (Step 12 checkbox). All domain-joined machines trust the issuing CA automatically via autoenrollment — no manual certificate trust configuration is needed on the Lordalin server.
""",

        "Air-Gapped Environments" => """
# Air-Gapped Environments
Lordalin supports fully offline (air-gapped) update deployments for environments with no internet access. Instead of pulling updates from the default online channel, Lordalin can read its update manifest and files from a local file share, UNC path, or an internal HTTP server.

## How Lordalin Updates Work
When Lordalin checks for updates, it reads a **versions.json** file from the configured update source. This file lists all available versions and points to a per-version **manifest JSON** file. The manifest lists every file in the release along with its download URL, SHA-256 hash, and file size. Lordalin compares the manifest against its local files and downloads only what has changed.

## What You Need to Mirror
For each release you want to make available offline, you need two things:
1. The **versions.json** index file (one file, updated each release)
2. The **release folder** containing the version manifest and all application files

## Step 1 — Download the Release from an Internet-Connected Machine

On a machine with internet access, download the release files from the Lordalin update channel:

  # Create a local mirror folder
  mkdir C:\LordalinMirror

  # Download versions.json (the index)
  Invoke-WebRequest -Uri "https://www.vendor.example/pki/Lordalin/versions.json" `
      -OutFile "C:\LordalinMirror\versions.json"

  # Read versions.json to find the latest manifest URL
  $versions = Get-Content "C:\LordalinMirror\versions.json" | ConvertFrom-Json
  $latest   = $versions.versions | Sort-Object { [version]$_.version } -Descending | Select-Object -First 1
  Write-Host "Latest version: $($latest.version)  Manifest: $($latest.manifest)"

  # Download the manifest
  $manifestUrl  = "https://www.vendor.example/pki/Lordalin/$($latest.manifest)"
  $manifestDir  = Split-Path $latest.manifest
  $localDir     = Join-Path "C:\LordalinMirror" $manifestDir
  New-Item -ItemType Directory -Path $localDir -Force | Out-Null
  Invoke-WebRequest -Uri $manifestUrl -OutFile (Join-Path "C:\LordalinMirror" $latest.manifest)

  # Download each file listed in the manifest
  $manifest = Get-Content (Join-Path "C:\LordalinMirror" $latest.manifest) | ConvertFrom-Json
  foreach ($file in $manifest.files) {
      $dest = Join-Path $localDir $file.name
      Write-Host "Downloading $($file.name)..."
      Invoke-WebRequest -Uri $file.url -OutFile $dest
  }

ℹ If the manifest contains an installer_url instead of individual files, download the installer EXE instead.


## Step 2 — Update versions.json for Local Paths

Edit versions.json so the manifest path is relative to the local mirror root:

  {
    "channel": "Air-Gapped Mirror",
    "versions": [
      {
        "version": "1.0.812",
        "manifest": "1.0.812/manifest.json"
      }
    ]
  }

Then edit the version manifest (e.g. 1.0.812/manifest.json) so each file's URL points to the local path:

  {
    "version": "1.0.812",
    "files": [
      { "name": "Lordalin.exe",      "url": "Lordalin.exe",      "sha256": "abc123...", "size": 12345 },
      { "name": "Lordalin.dll",      "url": "Lordalin.dll",      "sha256": "def456...", "size": 67890 }
    ]
  }

ℹ File URLs in the manifest can be relative paths. Lordalin resolves them relative to the manifest's own location.


## Step 3 — Copy the Mirror to the Air-Gapped Network

Transfer the entire mirror folder to the air-gapped network using approved media (USB, optical disc, or one-way data diode):

  C:\LordalinMirror\
    versions.json
    1.0.812\
      manifest.json
      Lordalin.exe
      Lordalin.dll
      ...

Place it on a shared file server accessible to all Lordalin installations, e.g.:
  \\FILESERVER\LordalinUpdates\


## Step 4 — Configure Lordalin to Use the Local Mirror

On each Lordalin installation:
1. Navigate to Settings → App Settings → Application
2. In the Update Source URL field, enter the UNC path or local HTTP URL:
   • UNC:  \\FILESERVER\LordalinUpdates\
   • HTTP: http://intranet.yourdomain.com/lordalin-updates/
3. Click Save & Apply

Lordalin will now check versions.json from this location and apply updates from the local files.


## Step 5 — Updating the Mirror for New Releases

When a new version is released:
1. On the internet-connected machine, repeat Step 1 to download the new release
2. Add the new version entry to versions.json
3. Transfer the updated files to the air-gapped mirror
4. Lordalin installations will pick up the new version on their next update check

ℹ You can keep multiple versions in the mirror. Lordalin always picks the highest version number from versions.json.


## Manifest File Format Reference

### versions.json
  {
    "channel": "My Air-Gapped Channel",
    "versions": [
      { "version": "1.0.800", "manifest": "1.0.800/manifest.json" },
      { "version": "1.0.812", "manifest": "1.0.812/manifest.json" }
    ]
  }

### manifest.json (per-version)
  {
    "version": "1.0.812",
    "files": [
      {
        "name":   "Lordalin.exe",
        "url":    "Lordalin.exe",
        "sha256": "a1b2c3d4e5f6...",
        "size":   1234567
      }
    ]
  }

Or, for installer-based updates:
  {
    "version": "1.0.812",
    "installer_url": "LordalinSetup_1.0.812.exe",
    "installer_sha256": "f6e5d4c3b2a1..."
  }

ℹ SHA-256 hashes are verified before applying any update. Tampered files are rejected.
""",

        "Certificate Finder" => """
# Certificate Finder
Searches issued certificates across one or more CAs using certutil. Results include certificate details, SAN entries, serial number, thumbprint, and template information. Multiple CAs are searched in parallel.

## Adding Filters
Click + Add Filter to add a search criterion. Multiple filters are ANDed together. At least one filter is required to start a search.

## Filter Types
• Common Name (CN) — Subject CN. Supports wildcards (* and ?)
• DNS Name — SAN DNS entry. Wildcards supported. Triggers full per-cert SAN scan
• IP Address — SAN IP address. Triggers full per-cert SAN scan
• Email — Subject email address
• Template Name — Matches display name, short name, or OID. Wildcards supported
• Serial Number — Exact certificate serial number
• Requester — AD account that requested the certificate (e.g. DOMAIN\user)
• Expiry Before / After — Filter by certificate expiry date range

## Status Filter
Restricts results to a specific disposition:
• Issued — Valid issued certificates (default)
• Revoked — Revoked certificates
• All — Issued + revoked combined

## Wildcard Rules
• * matches any sequence of characters, ? matches exactly one character
• Template searches resolve display name, short name, and OID automatically
• Wildcard and DNS Name / IP Address searches always apply client-side filtering

## SAN Scan Progress
DNS Name and IP Address filters require a second certutil pass per certificate to read SAN data (not available in bulk output). Progress is shown bold in the status bar as: Checking SAN: N / Total. Large result sets may take several minutes.

## Multi-CA Search
All configured CAs are queried in parallel (up to 8 CAs concurrently, 32 SAN lookups per CA). Results from all CAs are merged into a single list.

## Detail View
Double-click any row or use View Full Certificate Details from the right-click menu to open the collapsible detail pane. Sections (Subject, Validity, Key Info, Extensions, Additional) can be expanded or collapsed individually — matching the browser certificate viewer style. All text in the detail view is selectable and can be copied with Ctrl+C or the right-click menu. The detail view updates automatically when a new row is selected.
• Subject Alternative Names are listed in a dedicated SAN section
• Template OID and Template Display Name are shown separately
• HTTP URLs in extensions are shown with the full http:// prefix for easy copying
• Empty fields and request-only attributes are suppressed

## Revoking a Certificate
Select a certificate and choose Revoke from the context menu. The revocation dialog shows the certificate details and builds a draft email to the certificate owner. The TO field is pre-populated from all email-type values on the certificate; a text box is provided if no email is found. A CC field allows additional recipients. The email is sent to all recipients configured in App Settings → Email / SMTP. The revocation is recorded in the audit log.

## Delete from CA DB
Below Revoke Certificate the context menu exposes Delete from CA DB… — a big-red destructive action. It calls certutil -config <CA> -deleterow <RequestID> against the issuing CA, removing the row from the CA database by Request ID. The Lordalin DB row is NOT deleted; on the next CA Sync confirmation pass it is flagged Missing from CA in the results grid.
⚠ Deletion is not revocation. If the certificate has already been issued, CRL-based validation will still consider it valid until it naturally expires. Use Revoke when you need CRL revocation to take effect.
ℹ Gated by OTP: an authenticator code is required every time. Each attempt writes TOTPVerified / TOTPDenied and a DeleteFromCaDb audit entry with actor, target, Request ID, and CA.

## Show Results from Lordalin DB
The filter sidebar exposes a Show Results from Lordalin DB checkbox directly above the Add Filter button. It only appears when CA DB Sync is enabled AND the CaCertSync table has rows. When turned on, every query returns matching rows from the Lordalin DB even if those rows are no longer present on any CA. Rows whose last-seen state on the CA is "not found" render in italic amber with a ⚠ Missing from CA · prefix in the Status column so stale records are visually distinct from live-on-CA results.
ℹ Cert Finder always queries the Lordalin DB first (Pass 1) and only reaches out to each CA for rows above the per-CA HighWaterMark (Pass 2). This means DNS / SAN filters hit the synced DB instead of triggering a per-cert certutil SAN round-trip against the CA.

## Context Menu — Copy
Right-click any cell to copy the cell value, or copy the full row. The copy offer is context-sensitive to the column that was right-clicked.

## Export to CSV
After a search completes, click Export CSV to save all results. Fields containing commas or quotes are properly quoted per RFC 4180.
ℹ The CSV includes all visible columns including serial number, thumbprint, SAN, template, requester, and CA name.
""",

        "Certificate Issuance & Governance" => """
# Certificate Issuance & Governance
Certificate Lifecycle Management — Request & Approval Process

Version: 1.0     Classification: Internal Use Only
Owners: Security Team • PKI Certificate Managers

## Purpose
This document defines the end-to-end process for requesting, reviewing, approving, and issuing digital certificates within the organization. It establishes clear responsibilities for each team involved and ensures that all issued certificates are properly authorized, correctly configured, and traceable to an approved service request.

## Roles & Responsibilities

• Certificate Consumer
  - The application team, server owner, or system administrator who needs a certificate. Responsible for submitting a complete and accurate service request and creating the certificate signing request (CSR) in accordance with the documented procedure.

• Security Team
  - Reviews all certificate requests for legitimacy, validates that the system and DNS names are authorized, confirms appropriate template selection, and approves or declines the request. Escalates Private Key Exportable (PKE) requests for additional scrutiny.

• PKI Certificate Manager
  - Receives approved service requests, validates the CSR against the approved ticket, verifies DNS resolution via Lordalin, confirms the ticket number is present in the CSR, and issues or rejects the certificate. Sends outcome notification to the responsible group email.

## Step 1 — Submit a Service Request (Certificate Consumer)
When a certificate is required, the certificate consumer initiates the process by submitting a service request through the organization's ticketing system (e.g., ServiceNow or Remedy). The request must be complete before submission — incomplete requests will be declined.

Required information:
  • Certificate template — select one of the approved templates offered in the request form
  • System name — the fully qualified hostname or server name the certificate will be bound to
  • DNS Subject Alternative Names (SANs) — all DNS names that must be included on the certificate
  • Group email address — the distribution list or shared mailbox for the team responsible for the target system

⚠ Double-check all DNS SANs before submitting. Errors require the ticket to be declined and resubmitted from the beginning.

## Approved Certificate Templates
| Template | Notes |
|----------|-------|
| Web Server | Standard template for public-facing web servers. Private key is not exportable. |
| Web Server — 1 Year | Use when a shorter validity period is required by policy or a third party. |
| Web Server — PKE | Private Key Exportable. Requires explicit justification and additional Security Team review. |
| Member Server | For internal servers and services that are not externally accessible. |

## Step 2 — Security Team Review & Approval (Security Team)
All service requests are routed to the Security team for review. The Security team is the organizational gate that ensures only legitimate, correctly configured certificates are issued against the internal PKI.

Review checklist:
  • System verification — confirm the named system exists within the organization's infrastructure inventory
  • DNS name authorization — verify that every DNS SAN listed in the request is a legitimate organizational hostname
  • Template validation — confirm the selected template is appropriate for the system type and intended use
  • PKE justification (if applicable) — if the PKE template has been selected, conduct a separate conversation with the requester to confirm that an exportable private key is genuinely required

Outcome:
  • Approved — the ticket is moved to approved status. A service request is sent to the PKI Cert Managers team.
  • Declined — the ticket is declined with a written explanation. The consumer must open a new request.

ℹ The Security team should aim to complete reviews within one business day. PKE requests may require additional time for justification review.

## Step 3 — Create the Certificate Signing Request (Certificate Consumer)
Once the consumer receives notification that their service request has been approved, they may proceed to create the CSR in strict accordance with the organization's documented CSR creation procedure.

Critical requirement — include the ticket number:
The approved service request ticket number must be embedded in the CSR. Place the ticket number in the Subject field of the request using the OU (Organizational Unit) attribute, or whichever Subject field the organization has designated. This is the primary mechanism by which the PKI Cert Manager links the CSR on the CA to the approved ticket.

⚠ A CSR submitted without the approved ticket number will be rejected. The consumer will need to generate a new CSR and resubmit.

## Step 4 — Submit CSR to the Certificate Authority (Certificate Consumer)
With the CSR prepared, the consumer submits it to the Certificate Authority (CA) following the standard submission procedure. The PKI Cert Managers team will be notified that a pending CSR requires review.

## Step 5 — Certificate Validation & Issuance (PKI Certificate Manager)
When the CSR arrives on the CA, the PKI Cert Manager performs validation checks before issuing the certificate.

Validation checklist:
  • Field alignment — confirm that the Common Name, SANs, and all Subject fields in the CSR match the values approved in the service request
  • DNS resolution via Lordalin — use Lordalin validation to confirm that each DNS name resolves to the correct system
  • Ticket number presence — verify that the approved ticket number is present in the designated field of the CSR

Outcome:
  • Certificate issued — all checks pass. The PKI Cert Manager sends notification to the group email address.
  • Certificate rejected — one or more checks fail. The PKI Cert Manager rejects and notifies with reason.

## Swimlane — Certificate Request and Approval Process
ℹ The full swimlane diagram is rendered below this text as an interactive flowchart showing the process across three lanes: Certificate Consumer, Security Team, and PKI Certificate Manager.

## Quick Reference — Decision Points
| Decision Point | Owner | If Failed |
|----------------|-------|-----------|
| Request complete & accurate? | Certificate Consumer | Correct errors and resubmit a new ticket |
| System exists & DNS names authorized? | Security Team | Decline ticket with explanation |
| PKE justified? | Security Team | Decline or request additional justification |
| CSR fields match approved ticket? | PKI Cert Manager | Reject CSR — consumer must correct and resubmit |
| DNS names resolve correctly (Lordalin)? | PKI Cert Manager | Reject CSR — consumer must investigate DNS |
| Ticket # present in CSR? | PKI Cert Manager | Reject CSR — consumer must regenerate CSR |

## Lordalin Integration
Lordalin supports this process at several stages:
  • Pending Requests view: displays all CSRs awaiting approval. The ticket number (OU field) is extracted and shown in a dedicated column so PKI Cert Managers can match CSR to approved ticket at a glance.
  • Certificate Finder: validates issued certificates against DNS resolution. A DNS Name filter confirms that SANs resolve to the expected systems.
  • Audit Log: every issuance, rejection, and revocation is recorded with actor, timestamp, ticket number, and CA name — providing a complete audit trail from request to delivery.
  • Change Management field configuration: Settings → App Settings → Change Management Integration → Subject Field allows the organization to select which Subject attribute carries the ticket number (OU, O, L, ST, C, E, or DC).

## Validating the ACME Connector
Lordalin can run an RFC 8555 ACME endpoint (the LordalinAcmeConnector Windows service) so Linux, network, and DevOps clients auto-enroll against your internal CA. After provisioning it (App Settings → Certificate Issuance & Governance → Configure ACME), validate the deployment before relying on it.

Before you test:
  • The install must be fully Licensed — the connector returns HTTP 503 on every ACME route in trial or expired mode.
  • Authorized Domains must include your test FQDN (set during Configure ACME, alongside the directory port, endpoint TLS thumbprint, issuing template, and candidate CAs).
  • Restricted mode (the default) requires an External Account Binding (EAB) credential — generate one under Operations → ACME Clients and copy its key-id and HMAC key (shown once).
  • The test FQDN resolves (DNS A record) to the host that answers the http-01 challenge, and that host's inbound TCP 80 is reachable from the connector.

Quick reachability check, from a client that can reach the connector:
  • curl -k https://<connector-host>:8443/healthz   → licensed=true
  • curl -k https://<connector-host>:8443/directory → lists newAccount, newOrder, revokeCert, keyChange
A licensed=false or HTTP 503 means the license gate is closed — activate the product first.

Validate with a real client (any RFC 8555 client; certbot shown):
  • Trust the endpoint TLS first: export REQUESTS_CA_BUNDLE=/path/to/internal-root.pem
  • certbot certonly --standalone --server https://<connector-host>:8443/directory --eab-kid <KID> --eab-hmac-key <HMAC> -d test01.<your-domain> --agree-tos -m pki-ops@<your-domain> --no-eff-email
A successful run proves account binding (EAB), domain authorization (http-01), issuance through ADCS, and chain delivery. acme.sh works the same way.

Full conformance harness: BrivaRia provides a self-contained RFC 8555 test client (acme_interop.py, in the connector's interop folder) that also exercises what certbot and acme.sh cannot — account-key rollover (keyChange) and revoke-by-certificate-key — and reports PASS or FAIL for the whole matrix in one run:
  • python3 acme_interop.py --directory https://<connector-host>:8443/directory --domain test01.<your-domain> --eab-kid <KID> --eab-hmac-key <HMAC> --cafile internal-root.pem
Expect, all PASS: newAccount+EAB → issue → revoke (account key) → keyChange → re-issue → revoke (cert key).

Verify the outcome:
  • The connector log %ProgramData%\BrkrOps\Lordalin\Logs\acme-connector.log shows the issued and revoked serials and the account-key rollover.
  • Issuance provenance (recorded per issuance, never injected into the certificate) carries the account, validated names, issuing CA, and — when EAB-bound — the change ticket from the client credential.
  • ADCS: the issued certificate appears in the CA database; revoked serials appear in the next CRL.

ℹ Common first-run issues: 503 on all ACME calls = not Licensed; externalAccountRequired = supply the EAB key-id/HMAC key; rejectedIdentifier = the FQDN is not in Authorized Domains (wildcards/IPs are barred); authorization failure = the connector could not fetch http://<fqdn>/.well-known/acme-challenge/... on port 80 (DNS, firewall, or the responder is not running).
""",

        "Pending Requests" => """
# Pending Requests
The Pending Requests view shows certificate requests awaiting approval (disposition = Under Submission) across all configured CAs. All operations run as the current Windows user.

## Loading Requests
Click Refresh to load current pending requests. Each row shows Request ID, requester, subject CN, template, submitted date, and CA name.

## Request Detail Panel
Click any row to expand the detail panel showing:
• Full subject distinguished name
• Subject Alternative Names from the embedded CSR
• Template name and OID
• CSR extensions decoded by certutil
• Auto-populated requestor email (from CSR, AD lookup, or PKI team email fallback)

## Issuing (Approving) a Request
Select a row and click Issue. The app calls certutil -config <CA> -resubmit <RequestID> as the current user. The request disappears from the list on success. The action is recorded in the audit log.
⚠ Requires Certificate Manager (Issue and Manage Certificates) on the CA.

## Declining a Request
Select a row and click Decline. Optionally modify the email address and decline body text. If SMTP is configured and mode is not None, a notification email is sent. The action is recorded in the audit log.
ℹ The email field is pre-populated from: (1) email in the CSR subject, (2) AD mail attribute of the requester, (3) configured PKI team email.

## Failed / Denied Requests
The Failed/Denied tab shows requests with a Failed or Denied disposition. Use Delete Selected to remove old failed requests from the CA database (certutil -deleterow). The deletion is recorded in the audit log.
⚠ Deletion is permanent and cannot be undone.

## Read-Only Mode
In trial or expired mode, the Issue, Decline, and Delete buttons are disabled. Enter an activation code under Settings → Application to restore full functionality.

## Permissions
All certutil calls (load, issue, deny, delete) run as the current interactive Windows user. The user must hold Certificate Manager (Issue and Manage Certificates) rights on each CA.
""",

        "Health Monitor" => """
# Health Monitor
The Health Monitor runs automated checks against all configured PKI infrastructure and presents a colour-coded dashboard.

## Checks Performed

## CA Service
• CertSvc service running and responding
• CA certificate validity and days until expiry

## CRL (Certificate Revocation List)
• Base CRL published and within validity period
• Delta CRL status and publication lag
• Time until next scheduled CRL update
• CRL overlap / grace period compliance

## OCSP (Online Certificate Status Protocol)
• OCSP responder HTTP availability and response time
• OCSP signing certificate validity and expiry

## AIA (Authority Information Access)
• HTTP/HTTPS AIA URL reachability
• CA certificate download from AIA path and identity verification

## CDP (CRL Distribution Points)
• HTTP CDP URL reachability and content
• LDAP CDP reachability (requires domain connectivity)

## Trust Chain Signature Verification
After the full chain is assembled, the health check performs a second-pass cryptographic verification:
• Every CRL downloaded from a CDP URL is verified against the expected issuer's public key (certutil -verify). A CRL signed by a same-name but different-key CA — indicative of a rogue CA infiltration — will fail this check and be flagged.
• Every certificate downloaded from an AIA URL is compared against the expected issuer's thumbprint. A cert with the same Subject DN but a different public key is flagged as an outdated or potentially fraudulent publication.
• Verification uses the live cert chain discovered during the refresh — no prior trust store configuration is needed.
⚠ If a CRL or AIA cert fails trust chain verification, treat the result as a potential infiltration indicator. Investigate the CDP/AIA server and the certificate chain before accepting the error as benign.

## Publishing CRLs
Click Publish CRLs to force an immediate CRL publication on all configured CAs. This calls certutil -crl on each CA. The action is recorded in the audit log.
⚠ Requires Certificate Manager rights on each CA. This operation is disabled in read-only (trial or expired) mode.

## Status Colours
• Green — Healthy / within normal thresholds
• Yellow — Warning — approaching expiry or nearing publication window
• Red — Critical — expired, unreachable, or service failure
• Grey — Not configured or check not applicable

## Refresh
Click Refresh to re-run all checks. Checks run in parallel and typically complete in 10–30 seconds depending on network topology and number of servers.
ℹ Health data is not cached — each refresh contacts live infrastructure.

## Audit Database Banner
A banner in the toolbar row shows the current audit database size and total log entry count. If the entry count exceeds 200 the text turns bold red as a reminder to review or archive old log entries. The banner updates automatically on each health refresh.

## Restart CA Service
The Health View toolbar includes a Restart CA Service button, anchored at the right edge. It stops and starts the CertSvc service on the host of the selected CA row. Intended as a recovery tool when the CA's RPC thread pool has been saturated — e.g. after a burst of concurrent ICertView consumers produces RPC_S_SERVER_TOO_BUSY (0x800706bb) and even the CA MMC console can no longer open the database.

## When To Use It
  • CertSvc on the CA is accepting connections but every call fails with "The server is too busy" (0x800706bb) or "The RPC server is unavailable" while the service is actually running.
  • Certutil, certsrv.msc, or Lordalin can no longer view the CA database even though the machine is reachable.
  • A client that crashed left an ICertView handle orphaned on the server and the DCOM cleanup timeout has not yet elapsed (~6 minutes).

## When NOT To Use It
  • During active enrollment windows. Restart drops every in-flight RPC call, so a client that was mid-request will receive an error and must retry.
  • To "fix" configuration drift. Restarting CertSvc does not reload registry settings that were never written; use certutil -setreg + restart only when the underlying change is known.
  • As a regular maintenance action. Lordalin never restarts CertSvc on its own; this is a human-authorised recovery button.

## Authorization Model
Two independent gates must both be true for the button to become clickable. If either fails, the button is grayed out and its tooltip explains why.
  1. The org-wide kill switch must be on. Set under Settings → Security → "Allow CA service restart from Health View". Defaults to OFF so the action is opt-in.
  2. The current Windows user must hold the Manage CA role on at least one pickable CA, directly or through any nested group membership.

The button no longer requires a specific row to be selected in the Health View grid — the kill switch alone enables it (provided you hold Manage CA somewhere). On click, a picker lists every CA with a resolvable host and defaults the selection to whichever row you had highlighted, so one-click restart is still a single gesture when you came in through a row. The per-CA Manage CA check is re-evaluated against the CA you actually pick, so selecting a CA on which you lack rights will surface an error from the real restart call rather than silently disabling the UI.

Re-evaluation also happens every time the Health tab becomes visible, so toggling the "Allow CA service restart" checkbox in Settings is reflected here without needing to click a grid row first.

The Manage CA check reads the CA's security descriptor via ICertAdmin2::GetCASecurity, walks the DACL honouring Deny-before-Allow ordering, and matches the ACEs against the current user's SID and every group SID on their token. The result is cached for 10 minutes per CA so the check does not repeat on every UI refresh; it is invalidated automatically after a successful restart.

## What Happens On Click
  1. A confirmation dialog explains that enrollment will be briefly interrupted and every in-flight RPC view dropped.
  2. Lordalin connects to the remote service with ServiceController("CertSvc", host) and issues Stop, waiting up to 45 seconds for the service to reach Stopped.
  3. Lordalin issues Start and waits up to 60 seconds for the service to reach Running.
  4. The outcome is written to the audit log as a "CA Service Restart" event with the target CA, the host, and the success/failure message.

## Permissions On The CA Host
Stopping and starting a service on a remote machine requires standard Windows service-control rights. The default Manage CA role holder in most ADCS deployments is a member of the CA administrators group, which also has local Administrator rights on the CA host. If your environment separates these (Manage CA on the CA vs. local admin on the host), the restart button will enable based on Manage CA but the actual restart call will fail with Access Denied — the audit log entry will make the reason clear.

## Recovery Notes
  • Restart does not alter any database state. The CA comes back with the same cursor, the same pending requests, and the same template bindings.
  • The Lordalin CA DB Sync service, if enabled, will pause on its next tick while Cert Finder is active (CaBusy AppKv coordination) and resume automatically afterwards. No manual intervention is needed.
  • If restarts become a recurring need, reduce pressure on the CA before reaching for this button: lower Cert Finder's SAN-lookup concurrency, space out bulk enrollments, or increase the CA host's RPC thread pool. Repeated 0x800706bb usually indicates a client pattern that should be fixed upstream.
""",

        "Assessment" => """
# Assessment
Provides an automated security assessment overview, infrastructure snapshots, accepted risks management, an archived finding history, and an operational readiness survey. Select a category in the left panel to navigate between views.

## Overview
Displays all active security findings across the PKI infrastructure. Each finding shows a severity icon, control number, control name, and a condensed technical finding. Click a finding row to expand the full technical finding and executive summary. Click again to collapse. Use the filter bar and severity/category buttons to narrow the displayed findings.

The Source column shows how the data was collected:
• Registry — live collection via Remote Registry from the target server
• Offline Collection (YYYY-MM-DD) — data was imported from an offline collector package; the date shown is when the package was collected on the target server

## Accepted Risks
Lists all security findings that have been intentionally suppressed. A PIN (or TOTP code) is required to remove an accepted risk. Removing an accepted risk re-enables the warning for that item. Each entry shows the original finding, the approver, the reason, and the acceptance date.
ℹ The "Remove PIN requirements" bypass in App Settings does NOT apply to removing accepted risks — the PIN is always required.

## Archive
Stores a history of completed assessment snapshots and deleted/resolved findings. Use the Search button to retrieve archived items. The Undo action restores a finding from the archive and requires PIN confirmation.
ℹ The "Remove PIN requirements" bypass does NOT apply to undo — the PIN is always required.

## Protected Assessment Runs
Assessment runs (shown in Settings → App Settings → Assessments) are normally kept as a rolling window of the 50 most recent runs — older runs are automatically purged when a new assessment is saved. Any run beyond that window is lost unless it has been explicitly protected.

### How protection works
• Select a run in the Assessment History list and click the 🔐 Protect button to retain it indefinitely, regardless of how many newer runs are recorded afterward.
• Protected runs are excluded from the automatic 50-run purge and from any Data Retention sweeps. They are kept until the user explicitly unprotects or deletes them.
• Protected runs appear with a 🛡 indicator in the leftmost column of the Assessment History list (takes precedence over the 🟢 latest / 🟠 delta baseline / ⚪ older indicators) and are displayed in bold blue text.
• Click Protect again on a protected run (the button text toggles to 🔐 Unprotect) to release the slot without deleting the run.
• Deleting a protected run via the 🗑 Delete Run button automatically frees its protection slot.

### Limits
• A maximum of 3 assessments may be protected at any given time. Attempting to protect a fourth run shows a "Protection Limit Reached" message — unprotect one of the currently protected runs first.
• The 3-slot cap is a deliberate safeguard against unbounded growth of permanently retained assessment data.

### When to use
• Pin the results of a completed remediation so you always have a before/after reference available for delta comparison.
• Retain a run that corresponds to an external audit point (quarter-end, compliance window, pen-test baseline) so it survives normal retention.
• Keep a "golden" baseline that represents the target configuration state so you can always compare current findings against it.

ℹ Protection applies only to automatic purging. Protected runs can still be deleted manually via the 🗑 Delete Run button, and the protected-ID list is automatically cleaned up when you delete a protected run.

## Operational Readiness Survey
A checklist of yes/no/unknown questions covering PKI operational practices. Answers are persisted per-user and summarised in assessment reports. Accepting a risk on a survey question is recorded in the audit log.

## Risk Analysis — PKI Groups
The Assessment risk engine checks CA and Certificate Manager principals against your configured PKI groups. Groups marked with a checkmark in Settings → App Settings → PKI Groups are treated as authorised — their members do not generate risk findings. Unmarked principals present in CA ACLs are flagged as unexpected access.
ℹ Mark all groups with legitimate delegated PKI authority in the PKI Groups settings page.

## GPO Analysis (per-server sub-tab)
Each assessed server has a GPO sub-tab showing all applied Group Policy Objects and their registry settings. Lordalin reads the GP State registry key to enumerate applied GPO GUIDs, then parses each GPO's Registry.pol from SYSVOL and the local group policy.

The following GPO controls are evaluated:
• GPO-004 — Setting Conflict: same registry key+value appears in multiple GPOs with different data. The card shows both the conflicting GPOs and their respective values so you can identify which one is winning and which is being overridden.
• GPO-005 — OS-Inappropriate Settings: settings targeting components absent from Windows Server (Internet Explorer, Windows Media Player, Xbox, OneDrive, etc.) — indicates a workstation-scoped GPO is being applied to a server.
• GPO-008 — Duplicate Settings: same key+value+data appears in multiple GPOs (redundant, not conflicting). No effective impact, but creates maintenance complexity.
• GPO-009 — Role-Mismatch Settings: settings targeting ADCS roles not present on this server (e.g. NDES registry paths on a CA-only server).

Each GPO card shows a colour-coded summary: green (no issues), amber (informational), orange (moderate), red (high/critical). Non-clean cards have an Accept Risk button — enter your PIN and provide an approver name and reason to suppress the finding. Accepted GPO risks are keyed per-server per-GPO GUID.

## Domain Controllers
Lists all DCs found in Active Directory and checks each for:
• Active DC status — detected via NTDS\Parameters registry key (avoids false positives from demoted DCs with stale NTDS keys)
• ADCS-related services and PKI GPO application
• Replication status indicators

## IIS — CEPS (Certificate Enrollment Policy Service)
For servers with the CEPS role:
• Application pools — identity, pipeline mode, .NET version, state
• Applications and virtual directories with physical paths
• SSL binding and HTTPS configuration
• Authentication methods (Windows, Anonymous, Client Certificate)
• web.config key/value pairs
• SslAccessFlags from applicationHost.config <access> element
ℹ Right-click any leaf node to copy its value. Ctrl+C also works on the selected node.

## IIS — CEWS (Certificate Enrollment Web Service)
Same detail view as CEPS. CEWS endpoints typically show additional authentication and authorization configuration.

## NDES (Network Device Enrollment Service)
For servers with the NDES role, the following registry data is shown:

### CA & Certificate Templates
• CAConfig — the CA this NDES instance is enrolled against
• SignatureTemplate, EncryptionTemplate, GeneralPurposeTemplate

### Challenge Password
• EnableChallenge — shown green (disabled) or orange (enabled)
• PasswordMax, PasswordValidity, PasswordEntropy, UseSinglePassword

### Security & Policy
• DisableAutoRaRenewal, SignerHashAlgorithm

### IIS Service
• W3SVC start type, service account (ObjectName), image path
• IIS version and install path read from the registry
⚠ NDES registry data is read via the Windows Remote Registry service. Ensure RemoteRegistry is running on the target NDES server and that TCP 445 is not blocked by firewall.
""",

        "Certificate Templates" => """
# Certificate Templates
Loads all certificate templates from Active Directory and displays their configuration with an automated security analysis.

## Template List Columns
• Status icon — security posture (see below)
• Display Name / Short Name
• OID
• Validity and renewal period
• Minimum key size
• Published CAs — which CAs have this template enabled

Click any row to expand the detail panel with full attribute listing and security findings.

## Security Status Icons
• ✅ No security issues detected
• ⚠ One or more security warnings (review recommended)
• 🔴 Critical security issue — immediate action recommended

## Security Checks Performed
• Enrollee-supplied subject with no manager approval (ESC1 — certificate spoofing)
• Client Authentication EKU combined with dangerous enrollment permissions (ESC2/ESC3)
• No issuance requirements on a low-privilege-enrollable template
• Subject Alternative Name flags that allow requestor to specify SANs
• Weak RSA key sizes (< 2048 bit)
• Overlap of multiple risk factors that compound the exposure

## Publishing a Template
Select a template and click Publish. Choose one or more CAs from the confirmation dialog. The app writes the template short name to the certificateTemplates attribute on the CA's enrollment services AD object. The action is recorded in the audit log.
⚠ Requires write access to CN=<CAName>,CN=Enrollment Services,CN=Public Key Services,CN=Services,CN=Configuration,DC=...
⚠ This operation is disabled in read-only (trial or expired) mode.

## Unpublishing a Template
Select a template and click Unpublish to remove it from one or more CAs. The template definition in AD is not deleted — only the CA association is removed. The action is recorded in the audit log.
⚠ This operation is disabled in read-only (trial or expired) mode.

## Accepting a Risk
If a security warning is intentional (e.g. a smart card template deliberately allows enrollee-supplied subject), click Accept Risk. A PIN and approver/reason are required. The acceptance is recorded in the audit log and the warning is suppressed for that template on this machine.
ℹ Accepted risks are listed in Settings → App Settings → Accepted Risks and can be removed to re-enable the warning.
⚠ Accepting a risk is disabled in read-only (trial or expired) mode.
""",

        "PKI Groups" => """
# PKI Groups
View and manage membership of Active Directory security groups used for PKI access control.

## Configured Groups
Groups are defined in Settings → App Settings → PKI Groups. Add any AD group relevant to your PKI environment:
• Certificate Managers (allowed to approve/deny on the CA)
• PKI Administrators
• NDES Operators
• Template Publishers
• Any other role-based access group

## Marking Groups for Risk Assessment
The first column in the Settings → App Settings → PKI Groups list is a checkbox. Check any group that has legitimate delegated authority over PKI operations (CA management, certificate issuance, CRL publishing, etc.).

These marked groups are used by the Assessment risk engine:
  • Principals that are members of a marked group are treated as authorised — no risk finding is raised
  • Principals found in CA ACLs that do NOT belong to any marked group are flagged as unexpected access
ℹ This replaces the earlier approach of manually entering a CA Admin Group and a Certificate Manager Group in the Application settings page. Mark all relevant groups here instead.

## Searching for Groups
Use the search bar at the top of the PKI Groups settings page. Search mode can be set to:
• Filter — matches groups whose name contains the search string
• OU — restricts the AD search to a specific OU distinguished name

## Viewing Members
Select a group from the left list in the Operations → PKI Groups view to load its current members. Each member shows:
• Display name
• sAMAccountName
• Distinguished name
• Object type (User, Group, Computer, Service Account)

## Adding a Member
Click Add Member and search for an AD object by display name or sAMAccountName. Select from the results and confirm. The member attribute on the group is updated via LDAP as the current Windows user. The action is recorded in the audit log.
⚠ Requires Write on the member attribute of the target group.

## Removing Members
Select one or more members in the list and click Remove Selected. Confirm the prompt. The member attribute is updated via LDAP. The action is recorded in the audit log.
""",

        "Foreign Forest Scanning" => """
# Foreign Forest Scanning
Lordalin can include CAs from other Active Directory forests in every assessment. The feature is opt-in per scan — register the foreign forests once under Settings → App Settings → Configs → Foreign Forests, then tick **Scan Foreign Forests** next to the Rescan button on the Overview tab when you want them included.

## When to use it
• You operate a parent / child / cousin forest relationship and want a single Lordalin console covering every PKI in scope.
• You assess a partner organisation's PKI under contract and want their findings flowing into the same audit history as your own.
• Your environment has resource forests or split admin / production / DMZ forests with their own CAs.

If your local PKI is the only one you assess, leave the box unticked — the feature has no impact on local-forest scans.

## Prerequisites
• A network path from the workstation running Lordalin to the foreign forest's domain controllers (TCP 389 / 636 for LDAP, plus the standard CA management ports for the credentialed scan).
• Either:
  – a forest trust (the operator's Kerberos identity is referred into the foreign forest automatically), or
  – an account in the foreign forest with read access to the Configuration partition (CN=Public Key Services) and to each CA host's registry / certutil endpoint.
• DNS resolution to each foreign forest's DCs and CAs from the workstation.
• Clocks within five minutes of each other (Kerberos requirement).

## Registering a foreign forest
1. Open Settings → App Settings → Configs → Foreign Forests.
2. Type the forest's root DNS name (e.g. partner.contoso.com) into the **Forest Root DNS** field.
3. **Username / Password** are optional. Leave both blank to use the operator's identity through trust — that's the right answer in most environments. Fill them in only when:
   – the trust doesn't cover the credentials needed (no trust, or trust scoped to specific accounts),
   – a service account specifically authorised for cross-forest read is required, or
   – you want the assessment to run under fixed credentials independent of who's running Lordalin.
4. Click **Test Connection**. The status line shows the bind result with the foreign forest's configurationNamingContext. If the bind fails, the exception type narrows the cause: `LdapException` = auth / DNS / firewall, `COMException` = referral or trust failure, `Exception` = generic connectivity.
5. Click **Add / Update** to save. Passwords are encrypted via DPAPI under the Local Machine scope.
6. Repeat for each forest you want included. Up to one entry per forest root DNS.

## Running a cross-forest scan
1. On the Overview tab, tick **Scan Foreign Forests** next to the Rescan button.
2. Click **Run Assessment** / **Rescan**.
3. Lordalin discovers every CA registered in each foreign forest's CN=Enrollment Services container, persists each into the **PKI Servers** list with the matching forest tag, then runs the standard assessment loop against every server — local and foreign.
4. When credentials are saved for a forest, the entire findings collector for that forest's servers runs under a NEW_CREDENTIALS impersonation token (the in-process equivalent of `runas /netonly /user:DOMAIN\user`). Local registry / DB / file access still happens under the operator's identity.
5. When credentials are blank, the operator's TGT is used — works through any two-way transitive trust.

## Removing a foreign forest
Select the row in the Foreign Forests list and click **Remove Selected**. The forest entry, its credentials, and the per-CA forest tags are deleted. Existing assessment-history rows that referenced the forest's CAs stay in the database — the scan history isn't rewritten.

## Common failure modes
• **Test Connection succeeds, scan fails.** The LDAP bind worked but RPC / WMI / SMB to the foreign CA host did not. Common cause: the trust covers Kerberos referrals for LDAP only, not for RPC. Fix by saving an explicit username + password for that forest entry — the scan path uses `LogonUser(NEW_CREDENTIALS)` and works without any trust.
• **All foreign-forest finding rows show generic errors.** Look in the verbose log (Settings → Logs) for `LogonUser(NEW_CREDENTIALS) failed for forest X: Win32 error N`. The Win32 error pin-points the auth failure — 1326 = bad creds, 1331 = account disabled, 1909 = locked, 1907 = password expired.
• **Discovery returns zero CAs.** The forest binds but the CN=Enrollment Services container is empty or restricted. Confirm at least one Enterprise CA is published in that forest's Configuration partition; confirm the credentials have read access to the Public Key Services container.
• **Old foreign-forest CAs keep coming back.** Discovery auto-adds every CA it finds in each registered forest. Remove the forest under Settings → Configs → Foreign Forests to stop discovery, or remove individual CAs from the PKI Servers list (they re-appear on the next opt-in scan unless the forest registration is gone).

ℹ Foreign-forest registrations live in HKLM\SOFTWARE\BrivaRia\Lordalin\ForeignForests (DPAPI-sealed passwords); per-server forest tags live in the AppKv table under `PkiServerForests` (JSON dictionary).
""",

        "Audit Logs" => """
# Audit Logs
The Logs tab provides a queryable history of all actions performed by Lordalin on this machine. Every significant write operation — certificate issuance, CRL publication, template changes, settings saves, risk acceptances, and more — is recorded automatically.

## Querying the Log
The log is not loaded automatically on launch. Click Query to retrieve records. Use the Event Type filter to narrow results to a specific action category.

## Button Behaviour
• Query — Loads or refreshes the log with the current filter applied
• Refresh (shown while data is displayed) — Re-runs the last query to show new entries

## Action Reference

### Certificate Operations
| Action Label                   | Internal Code          | Description |
|--------------------------------|------------------------|-------------|
| Issued Certificate             | IssueCertificate       | Pending request approved and issued from the CA database |
| Denied Certificate Request     | DenyCertificate        | Pending request declined; Details includes email-sent flag |
| Revoked Certificate            | RevokeCertificate      | Certificate revoked; reason code included in Details |
| Deleted Failed Request         | DeleteRequest          | Failed or denied request removed from the CA database |
| Published CRLs                 | PublishCRLs            | Manual CRL publication triggered on a CA |
| Sent EoL Certificate Notification | EolCertEmail        | Expiry notification email sent to a certificate owner |

### Template Management
| Action Label                   | Internal Code          | Description |
|--------------------------------|------------------------|-------------|
| Published Template to CA       | PublishTemplate        | Certificate template added to a CA's published template list |
| Unpublished Template from CA   | UnpublishTemplate      | Certificate template removed from a CA's published list |
| Deleted AD Certificate Template | Delete AD Template    | Template object deleted from Active Directory |
| Deleted AD Object              | Delete AD Object       | AD PKI object deleted (enrollment service, NTAuth, etc.) |

### Risk Acceptance
| Action Label                   | Internal Code          | Description |
|--------------------------------|------------------------|-------------|
| Accepted Risk                  | AcceptRisk             | Assessment finding risk accepted; approver and reason recorded |
| Removed Accepted Risk          | RemoveAcceptedRisk     | Previously accepted risk revoked |
| Accepted GPO Risk              | AcceptGpoRisk          | GPO conflict or policy finding risk accepted |
| Removed GPO Risk Acceptance    | RemoveAcceptedGpoRisk  | GPO risk acceptance removed |

### PKI Configuration
| Action Label                   | Internal Code          | Description |
|--------------------------------|------------------------|-------------|
| Added PKI Server               | AddPkiServer           | Server added to the monitored PKI environment |
| Removed PKI Server             | RemovePkiServer        | Server removed from the monitored PKI environment |
| Added PKI Group                | AddPkiGroup            | PKI group created |
| Removed PKI Group              | RemovePkiGroup         | PKI group deleted |
| Added Group Member             | AddGroupMember         | Member added to a PKI or role group |
| Removed Group Member           | RemoveGroupMember      | Member removed from a PKI or role group |
| Updated Server Role            | UpdatePkiServerRole    | CA role changed (RCA, ICA, CA, etc.) |
| Updated Server Source          | UpdatePkiServerSource  | Server data source changed (live vs. offline) |
| Auto-detected Server Role      | DetectPkiServerRole    | Role automatically determined during assessment scan |
| Edited CA Registry Value       | RegistryEdit           | Registry value on a CA server modified via Assessment editor |
| Edited NDES Registry Value     | MscepRegistryEdit      | NDES registry value modified |
| Stored Workgroup Credentials   | WorkgroupCreds         | Credentials stored for a workgroup (non-domain) server |

### Orphaned Keys
| Action Label                   | Internal Code          | Description |
|--------------------------------|------------------------|-------------|
| Deleted Orphaned Private Key   | DeleteOrphanedKey      | Orphaned CNG/CSP key file deleted; server, filename, and key type recorded |

### Scheduled Tasks
| Action Label                   | Internal Code          | Description |
|--------------------------------|------------------------|-------------|
| Created Local Scheduled Task   | CreateLocalTask        | Lordalin Backup task created on the local machine |
| Deleted Local Scheduled Task   | DeleteLocalTask        | Lordalin Backup task removed from the local machine |
| Started Local Scheduled Task   | RunLocalTask           | Lordalin Backup task triggered manually |
| Started Remote Scheduled Task  | RunScheduledTask       | Lordalin-managed task triggered on a remote CA |
| Removed Remote Scheduled Task  | RemoveTask             | Lordalin-managed task deleted from a remote CA |
| Deleted External Scheduled Task | DeleteOtherTask       | Non-Lordalin task deleted from a remote CA via the OTHER section |
| Deleted Scheduled Task         | DeleteScheduledTask    | Scheduled task deleted (generic) |

### Survey & Assessment
| Action Label                   | Internal Code          | Description |
|--------------------------------|------------------------|-------------|
| Committed Survey Answers       | CommitSurvey           | Operational readiness survey answers saved |
| Cleared Survey Answers         | ClearSurvey            | All survey answers reset |
| Unlocked Survey for Editing    | ConductSurvey          | Survey unlocked for modification |
| Assessment Scan Completed      | AssessmentRun          | Full assessment scan finished; result counts in Details |
| Assessment Finding Recorded    | ScanFinding            | Individual finding written during scan |
| Assessment Event Logged        | ScanEvent              | Informational scan event recorded |
| Assessment Scan Started        | ScanStarted            | Scan initiated |
| Imported Offline Collection    | ImportCollection       | Offline collector ZIP imported |
| Added Server to Assessment     | AddServer              | Server manually added to current assessment |
| Removed Server from Assessment | RemoveServer           | Server removed from current assessment |

### Authentication & Security
| Action Label                   | Internal Code          | Description |
|--------------------------------|------------------------|-------------|
| Changed Application PIN        | ChangePIN              | Application PIN updated |
| PIN Verification Attempt       | PINVerified            | PIN entered; success or failure recorded |
| PIN Bypass Used                | PINBypassed            | Operation performed while PIN bypass is enabled |
| OTP Authentication             | TOTPVerified           | Time-based one-time password accepted |
| OTP Authentication Failed      | TOTPDenied             | One-time password rejected |
| Registered Authenticator App   | TOTPRegistered         | New authenticator app user verified and registered |
| Removed Authenticator App      | TOTPRemoved            | Authenticator app registration deleted |

### Application
| Action Label                   | Internal Code          | Description |
|--------------------------------|------------------------|-------------|
| Application Started            | AppStartup             | Lordalin launched; version number recorded in Details |
| Application Updated            | AppUpdate              | Auto-update check or applied update result |
| Application Repair             | AppRepair              | Repair operation executed |
| Update Installed               | VersionInstall         | New version installed |
| Settings Saved                 | SettingsSaved          | App Settings saved; key settings included in Details |
| Settings Reset to Defaults     | ResetSettings          | All settings restored to factory defaults |
| Backed Up Lordalin Data         | BackupLordalin          | Lordalin Backup scheduled task completed successfully |
| Restored Lordalin Data          | RestoreLordalin         | Backup archive restored |
| Deleted Temporary Files        | DeleteTempFiles        | Temporary export/report files purged |
| Moved Data Location            | DataMoved              | Database or log folder relocated via Data Locations |
| Archived Audit Log             | ArchiveAuditLog        | Audit log archived and rotated |
| License Activated              | Activated              | Activation code accepted; license details in Details |
| Added Custom Reference Link    | AddUserReference       | Custom URL added to Reference list in App Settings |

## Storage
By default the audit database is a SQLite file stored in:
  %ProgramData%\BrkrOps\Lordalin\database\lordalin.db

The storage location can be changed in Settings → App Settings → Data Locations. External database engines (SQL Server, MySQL, PostgreSQL) can be configured in Settings → App Settings → Database.

## Exporting
Right-click a row and select Copy Row to place a tab-separated record on the clipboard. For bulk export, the database file can be opened directly with any SQLite viewer or copied to a reporting tool.
""",

        "Licensing" => """
# Licensing
Lordalin requires a license for all installations. See Help → EULA for the full legal terms.

## Personal / Lab License
For non-commercial use (home labs, student environments, personal learning):
• Contact admin@vendor.example with your Installation ID to request a Personal / Lab license
• Not permitted for production environments or any environment supporting business operations
• Does not include commercial support or SLA commitments

## Enterprise License
Required for:
• Any production, staging, or pre-production environment
• Any environment managed by or on behalf of a business, organization, school, or government entity
• Any environment where the PKI infrastructure supports commercial operations
For current pricing, visit https://product.example or contact admin@vendor.example.
• Each server or workstation running Lordalin requires a separate license
• Includes access to updates published during the license period

## Trial Mode
All installations operate in a 30-day evaluation period until a valid activation code is entered:
• An amber banner indicates evaluation mode with the number of days remaining
• Full functionality is available during the evaluation period — scanning, write operations, risk acceptance, scheduled tasks
• Documentation and reports are not available during the evaluation period; sample documents are available at https://product.example
• After 30 days, all operations are locked until activated
ℹ See Help → Trial Mode for the full list of limitations.

## Obtaining an Activation Code
1. Open Settings → App Settings → Application
2. Note the Installation ID shown in the read-only field
3. For enterprise licenses: purchase at https://product.example or contact admin@vendor.example and provide the Installation ID
4. For personal/lab: contact admin@vendor.example with your Installation ID and confirm non-commercial use
5. After purchase, an activation code will be emailed to you

## Entering an Activation Code
1. Open Settings → App Settings → Application
2. Paste the activation code into the Activation ID field
3. Click Save & Apply
The application validates the code immediately. The banner disappears and all write operations are re-enabled without requiring a restart.

## Activation Code Format
Activation codes contain an embedded start date, duration, and a cryptographic HMAC:
  YYYYMMDD-DAYS-XXXX-XXXX-XXXX-XXXX-XXXX
Example:  20260412-365-A1B2-C3D4-E5F6-A7B8-C9D0
Trial codes are prefixed with T-:  T-YYYYMMDD-DAYS-XXXX-XXXX-XXXX-XXXX-XXXX
ℹ Paste the code exactly as received — dashes are required.

## Installation ID
A UUID uniquely generated for this Windows installation at first launch. Stored locally and does not change unless the OS is reinstalled. Each installation has its own ID and requires its own activation code.
""",

        "Trial Mode" => """
# Trial Mode (30-Day Evaluation)
All installations operate in a 30-day evaluation period until a valid activation code is entered.

During evaluation, Lordalin is fully functional — you can scan, manage requests, publish templates, accept risks, create scheduled tasks, and use all other write operations. The only restriction is that documentation and reports cannot be generated.

## What Is Restricted During Evaluation
• Report generation — the full assessment report (PDF/Word), Excel exports, and template exports cannot be produced
• Audit log CSV export is not available
ℹ Sample documents showing the full report format are available at https://product.example so you can evaluate the reporting output before activating.

## What Is Available During Evaluation
• All browsing, searching, and read operations
• All write operations — certificate issuance, request approval/denial/deletion, CRL publication, template publishing and unpublishing, risk acceptance
• Full assessment scanning — no scan or refresh limits
• Scheduled task creation and modification
• All context menu operations including copy to clipboard
• Settings — all settings are fully accessible and the Activation Code field is always writable

## Evaluation Period
• The 30-day period begins at first launch
• The amber banner shows the number of days remaining
• After 30 days, all operations are locked until activated
• Entering a valid activation code at any time immediately unlocks exports and clears the banner

## How to Activate
1. Open Settings → App Settings → Application
2. Note the Installation ID shown in the read-only field
3. Purchase an Enterprise License at https://product.example or contact admin@vendor.example with your Installation ID
4. Paste the activation code into the Activation Code field and click Save & Apply
The application validates the code immediately — the amber banner disappears without requiring a restart.

## Discount Programs
Nonprofit organizations may be eligible for a discounted license. Contact admin@vendor.example with your Installation ID and documentation confirming nonprofit status to inquire.
""",

        "Permissions & Access" => """
# Permissions & Access
Lordalin runs all operations as the currently logged-in Windows user. The user must hold the appropriate permissions on each system the app interacts with.

## First Run — Registry Permissions
The application stores settings in HKLM\SOFTWARE\BrivaRia\Lordalin. On first launch as an Administrator, the app widens the registry ACL so that non-admin users can read and write settings without elevation on subsequent runs.
ℹ This one-time step is performed automatically and silently.

## CA Operations (Approve / Deny / Delete Requests)
The logged-in user must have the Certificate Manager role on each CA.
• In certsrv.msc: right-click the CA → Properties → Security
• Add the user or their AD group with Issue and Manage Certificates permission

## CRL Publication
The logged-in user must have Manage CA rights on each CA.
• In certsrv.msc: CA Properties → Security → add the user with Manage CA permission

## Template Publishing / Unpublishing
The logged-in user must have Write access to the CA's enrollment services object in Active Directory.
• Path: CN=<CAName>, CN=Enrollment Services, CN=Public Key Services, CN=Services, CN=Configuration, DC=...
• Use ADSI Edit to grant Write on the certificateTemplates attribute to the user or their group
⚠ Enterprise Admins have this right by default. Granting it to a named user or group is the least-privilege approach.

## PKI Group Membership (Add / Remove Members)
The logged-in user must have Write access to the member attribute on each AD group managed by the app.
• Use Active Directory Users and Computers or Set-ACL to grant Write Member on the specific group(s)

## Reading Pending / Failed Requests
The logged-in user needs at least Read (View Certificates) on the CA to retrieve the pending queue.
• In certsrv.msc: CA Properties → Security → add the user with Read permission

## Active Directory (LDAP) Reads
Most AD queries (templates, groups, DCs, servers) use standard authenticated LDAP and succeed for any domain user with default read rights.

## Assessment — NDES Remote Registry
Reading NDES configuration requires the Remote Registry service to be running on the target server, and the logged-in user must be a local administrator or Remote Management Users member on that server.

## Health Monitor
CRL and OCSP checks are unauthenticated HTTP/LDAP fetches and require no special permissions. CA service status checks use standard DCOM and succeed for any domain user with Read on the CA.
""",

        "App Settings" => """
# App Settings Reference
App Settings require a PIN to access. The PIN is set on first access and stored as a PBKDF2-SHA256 hash in HKLM\SOFTWARE\BrivaRia\Lordalin.

## Navigation — Hub of Tiles
App Settings opens on a hub that shows one large card per top-level section (System, Backup, Security, Organisation, Objects, Database, Data, Configs, Email / SMTP, etc.). Click a card to open that page; use the breadcrumb links at the top of the section ("App Settings › Data › Logs") to return to any parent level — each non-active crumb is clickable. Sections that themselves host children (for example, Database) open to a second-level card grid so you can drill down one step at a time rather than scrolling a flat left-hand list.

The Database engine tiles (SQLite / SQL Server / MySQL / PostgreSQL) arrange the connection form on the left half of the tile and a Maintenance card grid at the 50% horizontal mark, top-aligned with the connection form. The connection form's Server, Database, and Authentication inputs anchor right-edge so they grow with the tile width.

The Organisation → Doc Template section shows a read-only preview pane under the file picker that extracts the first paragraphs from the staged .docx so you can confirm you loaded the right file before saving. Full-fidelity rendering is not performed; this is a sanity preview, not a print proof.

## Pending Requests
• Authorized Domains — Newline-separated list of domain suffixes. Requests matching these domains are highlighted as expected; others show a warning icon
• OU Pattern — Wildcard pattern used to filter the AD OU search for pending requests
• Change Management Ticket Format — Pattern the requester's ticket number must match (e.g. RITM* or *RITM*). Leave blank to disable ticket validation.

## Email / SMTP
• SMTP Mode:
  — None: email notifications disabled
  — Relay: unauthenticated relay (typical on-premises mail server)
  — Authenticated: username/password SMTP with optional STARTTLS
  — App Password (M365): pre-configured for smtp.office365.com:587 with TLS
• SMTP Server / Port — Hostname and port of your mail relay (auto-set in App Password mode)
• From Address — Sender address for decline notification emails
• SMTP User / Password — Credentials for authenticated modes (password encrypted via DPAPI CurrentUser)
• PKI Team Email — Default fallback recipient when no requester email can be resolved

## PKI Groups
Active Directory groups relevant to PKI role-based access control. Each row shows:
• Checkbox — Mark groups that have delegated authority over PKI operations (CA management, certificate issuance, CRL publishing). Marked groups are used by the Assessment risk engine to identify expected vs. unexpected principals in CA ACLs.
• Group name (sAMAccountName)
• Distinguished name
Use the search bar to scan AD for groups matching a filter or OU pattern. Click Scan AD to populate the list from Active Directory.

## PKI Servers
The master list of servers known to the application. Each server has a name (FQDN or NetBIOS) and a role.

Supported roles:
• CA — generic Certificate Authority (use Root CA or Issuing CA for more precise classification)
• Root CA — self-signed root certificate authority
• Issuing CA — subordinate CA that issues end-entity certificates
• OCSP — Online Certificate Status Protocol responder
• CDP — CRL Distribution Point / HTTP server that hosts CRLs and CA certs
• CEPS — Certificate Enrollment Policy Web Service
• CEWS — Certificate Enrollment Web Service
• NDES — Network Device Enrollment Service
• MGMT — PKI management workstation (3+ RSAT administrative tools detected)
• DB — Database server supporting PKI infrastructure
• OTHER — Any other supporting server

## Adding Servers
• Manual — Type a server name in the text box, select a role from the dropdown, and click + Add. The app validates the server against AD before saving.
• Scan AD — Probes all Windows Server computers in the domain (or a restricted OU) via remote registry to find installed ADCS roles. Found servers are added automatically.
• Add from OU… — Opens an OU picker. Select an OU subtree; all computer objects within it (recursively) are added with the role you choose from the dialog.
• Detect Roles — Probes every server already in the list via remote registry and updates its role based on what is actually installed. Servers that cannot be reached are left unchanged.

## Editing Roles
Roles can be changed at any time by clicking the Role cell in the table and selecting a new value from the dropdown. Changes are saved immediately.

ℹ This list drives: Certificate Finder CA list, Health Monitor, Assessment tab server lists, and Pending Requests CA queries.

## Database
Configures where audit data is stored:
• SQLite (default) — single file stored locally; path shown and adjustable via Data Locations
• SQL Server / MySQL / PostgreSQL — external database for centralised audit storage; configure server, port, database name, credentials, and Windows Auth

## Security
Manages PIN-based access control and TOTP (Time-based One-Time Password) authenticator app registrations.
• Reset Settings PIN — Change or reset the App Settings access PIN; requires the current PIN to confirm
• Remove PIN Requirements — When checked, all PIN prompts throughout the application are suppressed. A warning is shown on activation. Note: adding or removing TOTP users and removing accepted risks or archive items always require PIN regardless of this setting.
• Authenticator App (TOTP) — Register an authenticator app (e.g. Microsoft Authenticator, Google Authenticator) for a named user. A QR code and manual entry code (Account Name, Secret Key) are generated. Scan the QR code or enter the key manually, then enter the 6-digit code to verify and register. Verification is the only way to register — navigating away without a successful test discards the pending registration. Registered users can use a one-time code in place of PIN at all PIN-protected operations.
ℹ Registering and removing TOTP users always requires PIN, regardless of the Remove PIN Requirements setting.

## Application
• Auto-Update — Automatically check for updates on startup
• Update Source URL — URL or UNC path to the update manifest (default: product.example public URL; change to a LAN path for air-gapped environments)
• Installation ID — Machine-unique identifier. Provide this to obtain an activation code.
• Activation ID — Enter your activation code here and click Save & Apply to unlock the application after trial expiry.
• Delete Temporary Files — Removes update cache files (%APPDATA%\BrkrOps\Lordalin\UpdateCache) and any Lordalin temporary files from %TEMP%. A full list of files to be deleted is shown for confirmation before any deletion occurs. Application data, settings, and the audit database are not affected.
• Reset Application Settings — Returns the application to its out-of-box state: clears all servers, groups, accepted risks, survey answers, assessment history, and SMTP settings. Activation is preserved.

ℹ Accepted Risks and Archive have moved to the Assessment tab (above Survey).

## Reference Domains
Controls which documentation link domains are displayed as Approved vs Unapproved in assessment findings and control documentation. By default, microsoft.com links are Approved. If your environment uses an internal mirror of documentation (intranet site, SharePoint, etc.), add those domains here as a semicolon-separated list (e.g. docs.internal.corp;security.internal.corp). Approved domains are shown with a green indicator; all other domains are flagged as Unapproved.

## GPO Cache Path
If SYSVOL is not accessible from the Lordalin workstation (e.g. isolated segment, SYSVOL on a separate network), you can configure a local cache path — a folder containing a Robocopy mirror of the domain SYSVOL Policies folder. Lordalin reads Registry.pol files from the cache instead of the live SYSVOL. Set the path to the root of the mirrored Policies folder (the folder that contains {GUID} subfolders). Leave blank to use live SYSVOL access.

## Data Locations
Shows where all persistent data lives and allows relocating each store:
• Assessment logs (CSV) — Click Move… to choose a new folder. All existing log files are moved automatically.
• Audit database (SQLite) — Click Move… to choose a new folder. The database connection is closed, all files moved, and the connection reopened at the new path.
• User settings — %APPDATA%\BrkrOps\Lordalin\usersettings.json (read-only display)
• Update cache — %APPDATA%\BrkrOps\Lordalin\UpdateCache\ (read-only display)
ℹ After moving, empty application-specific folders in the old location are cleaned up automatically.
""",

        "Troubleshooting" => """
# Troubleshooting

## certutil: Access Denied from CA
The current Windows user does not have Certificate Manager rights on the CA.
• In certsrv.msc: right-click the CA → Properties → Security → add your account with Issue and Manage Certificates permission
• After granting, wait up to 5 minutes for the CA service to pick up the change

## Template Publish / Unpublish: Access Denied
The current user lacks Write on the CA's enrollment services AD object.
• Use ADSI Edit: navigate to CN=<CAName>, CN=Enrollment Services, CN=Public Key Services, CN=Services, CN=Configuration, DC=...
• Right-click → Properties → Security → add your account with Write permission on the certificateTemplates attribute

## Certificate Finder: Template Search Returns Nothing
The CA database stores templates by OID internally, not by display name.
• Use wildcards: *web* or *Server* instead of exact names
• The app resolves known template names to OIDs automatically when templates have been loaded — visit the Operations tab first to trigger a template load

## Certificate Finder: SAN Search Is Very Slow
SAN data requires a per-certificate certutil call — unavoidable for large result sets.
• Combine a SAN filter with other filters (e.g. Template + DNS Name) to reduce the initial result set before the SAN scan
• The bold status bar counter (Checking SAN: N / Total) shows progress

## Health Monitor: LDAP CDP Check Fails
Expected if the machine is not domain-joined or LDAP port 389 is blocked. HTTP CDPs will still work.
• Confirm LDAP CDPs are reachable from a domain-joined machine
• This warning is safe to accept if your PKI reliance on LDAP CDP is intentional

## Assessment: NDES Shows Registry Error
The Remote Registry service is not running on the NDES server, or TCP 445 is blocked.
• Start RemoteRegistry on the target server: sc \\<server> start RemoteRegistry
• Alternatively, run Lordalin directly on the NDES server

## Pending Requests: List Empty Despite Requests in certsrv.msc
• Verify the CA Config string in Settings → PKI Servers exactly matches certutil -dump output (ServerName\CAName, case-sensitive)
• If your user lacks CA read rights, the certutil query will return no rows — run as a user with at least Read permission on the CA (Manage CA → No, Issue and Manage Certificates → No, Request Certificates → No, Read → Yes)

## Audit Database: Could Not Be Initialised
The SQLite database file or its folder may be missing, inaccessible, or locked.
• The database folder is created automatically on first launch — if it is missing, check that %ProgramData%\BrkrOps\Lordalin\database\ exists and that the current user has write access
• If the database has been relocated via Data Locations, verify the new path is reachable
• Check Settings → App Settings → Database for the current configured path

## Write Buttons Disabled (Read-Only Mode)
The application is in trial or expired mode and no activation code has been entered.
• Open Settings → Application — the Activation ID field is available even in read-only mode
• Paste your activation code and click Save & Apply — the application unlocks immediately without requiring a restart
• See Help → Licensing for instructions on obtaining an activation code

## Application Does Not Return to Last Location After Update
Ensure the application has been run at least once after the latest update — the last-visited tab and settings section are saved to user settings on each navigation and restored automatically after a restart triggered by an update.
""",

        "EULA" => """
# End-User License Agreement
Lordalin — End-User License Agreement (EULA)
Effective date: April 1, 2026
Licensor: BrivaRia Inc. ("BrivaRia"), a company incorporated under the laws of Canada.

PLEASE READ THIS AGREEMENT CAREFULLY BEFORE INSTALLING OR USING THIS SOFTWARE. BY INSTALLING, COPYING, OR OTHERWISE USING Lordalin YOU AGREE TO BE BOUND BY THE TERMS OF THIS AGREEMENT. IF YOU DO NOT AGREE, DO NOT INSTALL OR USE THE SOFTWARE.

## 1. Definitions
  • "Software" means Lordalin, including all executable files, libraries, documentation, updates, and any other materials provided by BrivaRia under this Agreement.
  • "Personal / Lab Use" means use by a natural person solely for non-commercial purposes including home labs, personal learning, academic study, and private evaluation, where no commercial activity, business operations, or organizational data are involved.
  • "Enterprise Use" means any use that does not qualify as Personal / Lab Use, including but not limited to use in production environments, business operations, educational institutions, government entities, or any environment managed by or on behalf of an organization.
  • "Installation" means a single installed instance of the Software on a single device.
  • "Activation Code" means a unique alphanumeric key issued by BrivaRia to activate a licensed Installation.

## 2. License Grant

## 2.1 Personal / Lab License
Subject to the terms of this Agreement, BrivaRia may grant you a non-exclusive, non-transferable, revocable license to install and use the Software for Personal / Lab Use only. A Personal / Lab license is not automatic — it must be requested directly from BrivaRia at admin@vendor.example and is subject to confirmation that the Software will not be used to manage, support, or secure business or organizational infrastructure. BrivaRia reserves the right to approve or decline any request at its sole discretion. This license is conditioned upon the following:
  • Use is strictly non-commercial and non-organizational.
  • You are encouraged, though not required, to support development by making a voluntary donation at vendor.example/donate.
  • You may not redistribute, sublicense, or make the Software available to other users under this tier.
  • This license does not include technical support, service level commitments, or guaranteed update access.

## 2.2 Enterprise License
Enterprise Use requires a paid license. Current pricing is published at https://product.example. Subject to timely payment, BrivaRia grants you a non-exclusive, non-transferable license to install and use one (1) copy of the Software per licensed Installation for Enterprise Use during the paid license period.
  • Each device running the Software requires a separate Enterprise License.
  • Licenses are non-transferable between devices without prior written consent from BrivaRia.
  • License fees are non-refundable except as required by applicable law.
  • Nonprofit organizations may be eligible for a discounted license. Contact admin@vendor.example with your Installation ID and documentation confirming nonprofit status to inquire.
  • For pricing inquiries, volume licensing, or multi-year arrangements, visit https://product.example or contact admin@vendor.example.

## 3. Trial Period
All installations operate in a 30-day evaluation period beginning on the date of first launch. During the evaluation period, all operational features of the Software are fully available with the exception of documentation generation, assessment reports, and data export functions. Sample reports and documentation are available at https://product.example to preview the reporting capability. At the conclusion of the 30-day evaluation period, all operations are disabled until a valid Activation Code is entered. Use of the Software during the evaluation period does not require payment; however, continued use beyond the evaluation period without a valid Activation Code constitutes a breach of this Agreement.

## 4. Restrictions
You may not:
  • Copy, modify, translate, adapt, or create derivative works of the Software.
  • Reverse-engineer, decompile, disassemble, or attempt to derive the source code of the Software, except to the extent permitted by applicable law.
  • Rent, lease, loan, sell, sublicense, distribute, or otherwise transfer the Software or any rights in it to a third party.
  • Remove or alter any proprietary notices, labels, or marks on the Software.
  • Use the Software in any manner that violates applicable laws or regulations.
  • Use a Personal / Lab Activation Code in an Enterprise environment.
  • Share, publish, or transfer an Activation Code to any person or device other than the one for which it was issued.

## 5. Intellectual Property
The Software and all copies thereof are proprietary to BrivaRia and title thereto remains in BrivaRia. All rights in the Software not specifically granted in this Agreement are reserved to BrivaRia. The Software is protected by Canadian and international copyright law and treaty provisions.

## 6. Updates and Upgrades
BrivaRia may, at its discretion, provide updates, patches, or new versions of the Software. For Enterprise licensees, updates published during an active license period are included at no additional charge. BrivaRia is under no obligation to provide updates. Installation of updates is subject to the terms of this Agreement.

## 7. Disclaimer of Warranties
THE SOFTWARE IS PROVIDED "AS IS" WITHOUT WARRANTY OF ANY KIND. TO THE MAXIMUM EXTENT PERMITTED BY APPLICABLE LAW, BrivaRia EXPRESSLY DISCLAIMS ALL WARRANTIES, EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO THE IMPLIED WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE, AND NON-INFRINGEMENT. BrivaRia DOES NOT WARRANT THAT THE SOFTWARE WILL MEET YOUR REQUIREMENTS, THAT OPERATION OF THE SOFTWARE WILL BE UNINTERRUPTED OR ERROR-FREE, OR THAT DEFECTS IN THE SOFTWARE WILL BE CORRECTED.

## 7A. Operational Risk Disclaimer — Destructive Actions and Qualified Use
Lordalin is a professional-grade tool designed to assess, document, and manage Public Key Infrastructure (PKI) environments built on Microsoft Active Directory Certificate Services (AD CS). Certain operations available within the Software — including but not limited to certificate revocation, CRL publication, CA service restart, template publishing, scheduled task creation and modification, collector script deployment, and configuration changes applied via certutil, the registry, or Group Policy — can have IMMEDIATE, IRREVERSIBLE, AND POTENTIALLY ORGANIZATION-WIDE CONSEQUENCES if executed incorrectly, without adequate understanding of the underlying infrastructure, or without appropriate authorization.

Revocation of a CA certificate with reason code 6 (CaCompromise) immediately invalidates ALL certificates issued by that CA and every subordinate CA in the affected chain, without warning or grace period, across all relying-party systems in the environment. CRL publication errors, template misconfiguration, and improper CA key management can similarly result in widespread authentication failures, loss of access to encrypted data, or degraded security posture across the entire domain.

BY USING THIS SOFTWARE, YOU ACKNOWLEDGE AND AGREE THAT:
  (a) The Software is intended exclusively for use by qualified PKI administrators and information security professionals who possess the training, knowledge, and authorization necessary to safely operate an enterprise PKI infrastructure.
  (b) You have sufficient expertise — or are acting under the direct supervision of a qualified expert — to understand the consequences of each operation you perform using this Software.
  (c) You bear sole and exclusive responsibility for any action taken through the Software, including any action based on assessment findings, generated documentation, commands displayed within the application, or scripts generated or executed by the Software.
  (d) BrivaRia is not responsible for any damage, data loss, service disruption, security breach, compliance violation, or any other adverse outcome resulting from the inappropriate, uneducated, unauthorized, or untrained use of the Software, regardless of whether such use is based on information, recommendations, or output provided by the Software.
  (e) The Software's assessment findings, risk scores, and recommendations are provided for informational purposes only. They do not constitute professional advice and must be reviewed and validated by a qualified professional before any remediation action is taken.
  (f) BrivaRia does not guarantee that any generated command, script, documentation, or configuration recommendation is complete, accurate, or appropriate for your specific environment without independent expert review.

## 8. Limitation of Liability
TO THE MAXIMUM EXTENT PERMITTED BY APPLICABLE LAW, IN NO EVENT SHALL BrivaRia BE LIABLE FOR ANY INDIRECT, INCIDENTAL, SPECIAL, EXEMPLARY, CONSEQUENTIAL, OR PUNITIVE DAMAGES ARISING OUT OF OR IN CONNECTION WITH THIS AGREEMENT OR THE USE OR INABILITY TO USE THE SOFTWARE, EVEN IF BrivaRia HAS BEEN ADVISED OF THE POSSIBILITY OF SUCH DAMAGES. IN ANY CASE, BrivaRia'S AGGREGATE LIABILITY UNDER THIS AGREEMENT SHALL NOT EXCEED THE GREATER OF: (A) THE AMOUNT PAID BY YOU FOR THE SOFTWARE IN THE TWELVE MONTHS PRECEDING THE CLAIM, OR (B) ONE HUNDRED CANADIAN DOLLARS ($100 CAD).

## 9. Indemnification
You agree to indemnify, defend, and hold harmless BrivaRia and its officers, directors, employees, and agents from and against any claims, liabilities, damages, losses, and expenses (including reasonable legal fees) arising out of or in any way connected with your use of the Software or your violation of this Agreement.

## 10. Termination
This Agreement is effective until terminated. BrivaRia may terminate this Agreement immediately upon written notice if you breach any term hereof. Upon termination, you must destroy all copies of the Software in your possession. Sections 4, 5, 7, 8, 9, 11, and 12 survive termination.

## 11. Governing Law and Jurisdiction
This Agreement shall be governed by and construed in accordance with the laws of the Province of Quebec, Canada, without regard to its conflict of law provisions. Any dispute arising under or relating to this Agreement shall be subject to the exclusive jurisdiction of the courts of the Province of Quebec.

## 12. General
  • Entire Agreement — This Agreement constitutes the entire agreement between you and BrivaRia with respect to the Software and supersedes all prior or contemporaneous understandings.
  • Severability — If any provision of this Agreement is held invalid or unenforceable, the remaining provisions continue in full force and effect.
  • Waiver — Failure by BrivaRia to enforce any provision shall not constitute a waiver of future enforcement.
  • Contact — Licensing inquiries: admin@vendor.example  |  General: admin@vendor.example  |  Website: https://product.example

ℹ By using Lordalin you confirm that you have read, understood, and agreed to this End-User License Agreement.
""",

        "Weekly Tasks" => """
# Weekly ADCS Maintenance Tasks
Recommended tasks to perform on a weekly basis to keep your ADCS infrastructure healthy and secure.
Reference: Microsoft PKI Design Guide — https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/pki-design-guide

---

## 1. Review Pending Certificate Requests
Ensure no requests are stalled in a pending state awaiting approval.
Technical Finding: Unreviewed pending requests can accumulate and create backlogs that delay legitimate service delivery. Stalled requests may indicate a misconfigured template, an unauthorized requester, or an access control issue that requires investigation.
Executive Summary: Pending certificate requests that are not reviewed weekly may indicate a breakdown in the certificate lifecycle management process. Delays in approving or denying requests can cause service disruptions and reduce the organization's ability to respond to unauthorized certificate requests in a timely manner.
References:
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/manage-certificates
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/certificate-services-administration

---

## 2. Verify CRL Publication Schedule
Confirm that Base and Delta CRLs are being published on schedule and within their validity periods.
Technical Finding: A CRL that is nearing or has passed its NextUpdate timestamp renders the revocation service unavailable. Clients performing CRL-based revocation checks will fail or fall back to permissive modes, potentially accepting certificates that should be revoked.
Executive Summary: Certificate Revocation Lists are a critical component of the PKI trust infrastructure. CRLs that are not published on schedule can cause authentication failures across all relying party systems (web servers, VPN gateways, smart card logon) and may allow revoked certificates to be accepted as valid.
References:
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/crl-management
• NIST SP 800-57 Part 1 Rev. 5 — Key Management

---

## 3. Review CA Event Logs for Errors
Check the Security and Application event logs on all CA servers for ADCS-related errors (Event IDs 4886–4898, 100, 52).
Technical Finding: CA event log errors indicate operational problems such as failed certificate requests, configuration changes, or service interruptions. Unreviewed errors allow problems to compound and may mask a security incident.
Executive Summary: Regular review of CA event logs is an essential operational control. Undetected errors on CA servers can lead to extended outages, security incidents going unnoticed, and compliance gaps in audit trails.
References:
• https://learn.microsoft.com/en-us/windows/security/threat-protection/auditing/event-4886
• https://learn.microsoft.com/en-us/windows/security/threat-protection/auditing/event-4887

---

## 4. Review Failed and Denied Requests
Inspect the Failed/Denied request queue on each CA and remove stale entries that are no longer needed.
Technical Finding: Accumulation of failed or denied requests in the CA database increases database size, can degrade CA query performance, and may obscure patterns of repeated unauthorized or misconfigured requests that warrant investigation.
Executive Summary: Regular cleanup of failed and denied certificate requests is a housekeeping best practice that maintains CA database performance and supports efficient audit review. Unusual patterns of failed requests may indicate a brute-force enrollment attempt or a misconfigured application.
References:
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/manage-certificates

---

## 5. Validate Health Monitor Results
Run the Operations → Health Monitor refresh and review all findings, especially any yellow or red status items.
Technical Finding: Health indicators for CA service, CRL validity, OCSP signing certificate expiry, and AIA/CDP reachability can change between scheduled checks. A weekly review ensures emerging issues are caught before they cause client-facing failures.
Executive Summary: Proactive weekly review of the PKI health dashboard ensures that infrastructure degradation — expiring CRLs, unreachable distribution points, CA service interruptions — is identified and remediated before it affects end users and relying party systems.
""",

        "Monthly Tasks" => """
# Monthly ADCS Maintenance Tasks
Recommended tasks to perform on a monthly basis to maintain security posture, verify integrity, and plan for upcoming changes.
Reference: Microsoft PKI Design Guide — https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/pki-design-guide

---

## 1. Audit PKI Group Memberships
Review the membership of all groups with delegated PKI authority (Certificate Managers, PKI Admins, Template Publishers).
Technical Finding: Unauthorized or stale group memberships grant excessive privileges over the PKI. A former employee or contractor whose account remains in a Certificate Manager group retains the ability to approve or deny certificate requests — a significant insider threat risk.
Executive Summary: PKI group membership should be audited monthly to ensure that only currently authorized personnel retain delegated access to PKI operations. Unauthorized group members represent a material risk to the confidentiality and integrity of the PKI infrastructure.
References:
• CIS Microsoft Windows Server Benchmark
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/certificate-services-administration

---

## 2. Review Certificate Template Security (ESC Checks)
Run the Assessment → Certificate Templates view and review all templates with warning or critical security indicators.
Technical Finding: Certificate templates with misconfigured enrollment flags (enrollee-supplied subject, no manager approval, broad enrollment permissions) expose the environment to privilege escalation attacks (ESC1–ESC8). These configurations may be introduced during normal template lifecycle changes and should be reviewed regularly.
Executive Summary: Certificate template misconfigurations are among the most exploited attack vectors in Active Directory environments. Monthly review of template security findings ensures that newly introduced or modified templates do not introduce privilege escalation paths that could allow an attacker to obtain certificates impersonating privileged accounts.
References:
• https://specterops.io/assets/resources/Certified_Pre-Owned.pdf
• https://posts.specterops.io/certified-pre-owned-d95910965cd2
• https://github.com/ly4k/Certipy

---

## 3. Verify Backup Integrity
Confirm that CA backups completed successfully by reviewing the Windows Application event log for ESENT and CertSvc backup events.
Technical Finding: An unverified backup strategy creates a recovery gap. If the CA database becomes corrupted or is lost and backups are invalid, certificates issued since the last valid backup cannot be recovered, and the CA may need to be rebuilt from scratch — resulting in all issued certificates becoming untrusted.
Executive Summary: CA database backups are the primary recovery mechanism for the PKI infrastructure. Monthly verification of backup job completion and integrity is required to ensure that recovery time objectives can be met in the event of a disaster or ransomware incident affecting the CA server.
References:
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/backup-and-restore-the-certification-authority
• NIST SP 800-57 Part 1 Rev. 5 — Key Management

---

## 4. Review Audit Logs for Anomalies
Query the Lordalin audit log and CA Security event log for unexpected patterns (off-hours activity, unusual issuance volumes, configuration changes).
Technical Finding: Audit logs that are not reviewed regularly provide no detective control value. Attackers who issue certificates under compromised credentials leave a clear audit trail that is only actionable if the logs are reviewed.
Executive Summary: Monthly audit log review is a key detective control for the PKI infrastructure. Unusual patterns — certificates issued outside business hours, unexpected configuration changes, repeated PIN failures — may indicate a security incident or unauthorized access that requires immediate investigation.
References:
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/configure-audit-policy-for-adcs

---

## 5. Review CA Certificate Expiry Dates
Check the expiry date of each CA's own certificate and plan renewals well in advance.
Technical Finding: A CA certificate that expires renders the entire CA and all certificates issued by it untrusted simultaneously. CA certificate renewals require careful planning: the new CA certificate must be distributed to all relying parties before the old one expires, and a transition period is required for newly issued end-entity certificates to reference the new CA.
Executive Summary: CA certificate expiry is a catastrophic event that invalidates all certificates in the issuing chain simultaneously. Monthly monitoring of CA certificate expiry dates and proactive renewal planning — typically 6–12 months before expiry — is essential to prevent unplanned PKI outages.
References:
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/renew-a-ca-certificate
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/ca-certificate-renewal

---

## 6. Review End-of-Life Certificates
Run Operations → EoL Certs and review certificates approaching their expiry date. Send renewal reminders to certificate owners.
Technical Finding: Expired certificates on production services cause immediate outages. End-entity certificates with short validity periods may expire more frequently than administrators expect, particularly for service accounts, web servers, and VPN endpoints.
Executive Summary: Proactive monthly review of near-expiry certificates allows renewal notifications to be sent to system owners before outages occur. Certificates that expire without replacement cause service disruptions that are often more disruptive and time-consuming to resolve than a planned renewal.
""",

        "Other Tasks" => """
# Other / Periodic ADCS Maintenance Tasks
Recommended tasks to perform on a less frequent or event-driven basis to maintain long-term PKI health and security.
Reference: Microsoft PKI Design Guide — https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/pki-design-guide

---

## 1. Annual — Root CA Health Check (Offline Root)
Power on the offline root CA, verify its certificate, publish updated CRLs to the distribution point, and power it down again.
Technical Finding: An offline root CA that is not periodically powered on and maintained may develop hardware failures, OS update backlogs, or expired CRLs that are not detected until an emergency requires the root CA to sign a subordinate CA certificate. At that point, the recovery window may be inadequate.
Executive Summary: The offline root CA is the trust anchor of the entire PKI hierarchy. Annual health checks — verifying CA service, publishing a fresh CRL, and confirming backup integrity — ensure that the root CA is operational and ready to fulfill its role if a subordinate CA needs to be replaced or renewed.
References:
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/pki-design-guide
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/offline-ca-maintenance

---

## 2. Annual — Disaster Recovery Test
Perform a documented test restore of the CA database from backup to a non-production environment. Verify that the restored CA is functional.
Technical Finding: An untested backup is indistinguishable from no backup when a real disaster occurs. CA database restores involve ESENT engine-level procedures that may fail due to version mismatches, missing files, or log file corruption — issues that are only discovered during an actual restore attempt.
Executive Summary: Annual disaster recovery tests for the CA database provide documented evidence that the recovery procedure works and that the organization's Recovery Time Objective (RTO) for the PKI infrastructure is achievable. Untested recovery procedures are a compliance gap and an operational risk.
References:
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/backup-and-restore-the-certification-authority
• NIST SP 800-57, ISO 22301

---

## 3. Semi-Annual — Review and Update Certificate Templates
Audit all published certificate templates against current organizational requirements. Archive templates no longer in use.
Technical Finding: Over time, certificate templates accumulate configuration debt: validity periods may be longer than current policy allows, EKUs may no longer be appropriate, or enrollment permissions may have expanded beyond the intended scope. Unused templates published to CAs remain enrollable and represent unnecessary attack surface.
Technical Finding: Periodic template review aligned with organizational security policy ensures that templates reflect current requirements, comply with certificate lifetime policies, and do not expose unnecessary enrollment attack surface.
Executive Summary: Certificate template lifecycle management — reviewing, updating, and retiring templates — is a fundamental PKI governance control. Templates that are not periodically reviewed may develop configuration drift that violates organizational security policy or introduces privilege escalation risks.
References:
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/manage-certificate-templates
• https://specterops.io/assets/resources/Certified_Pre-Owned.pdf

---

## 4. Semi-Annual — Validate CDP and AIA URL Reachability
Confirm that all CRL Distribution Points and Authority Information Access URLs are reachable from all network segments that rely on the PKI.
Technical Finding: CDP and AIA URLs that are only tested from the CA server's network segment may be unreachable from remote offices, cloud workloads, or partner networks. Clients that cannot reach a CDP may fail revocation checks or silently fall back to a permissive mode depending on application configuration.
Executive Summary: CRL Distribution Points and Authority Information Access URLs must be reachable from every network zone that relies on the PKI for authentication or encryption. Semi-annual reachability validation from multiple network segments ensures that certificate validation works consistently across the organization.
References:
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/crl-management
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/configure-certificate-revocation

---

## 5. On-Demand — NTAuth Store Review
Verify that the NTAuth certificate store in Active Directory contains only the CA certificates of CAs authorized to issue smart card logon and client authentication certificates.
Technical Finding: The NTAuth store is a critical trust anchor for domain authentication. An unauthorized or rogue CA certificate in the NTAuth store grants that CA the ability to issue certificates that Windows will accept for domain logon — a complete PKI trust compromise.
Executive Summary: The NTAuth certificate store should be reviewed whenever a CA certificate is added to or removed from the environment, and at least semi-annually. An unauthorized certificate in NTAuth allows an attacker with physical or logical access to that CA to issue certificates trusted for Active Directory authentication.
References:
• https://learn.microsoft.com/en-us/windows/security/threat-protection/auditing/event-4895
• https://specterops.io/assets/resources/Certified_Pre-Owned.pdf

---

## 6. On-Demand — Orphaned OID Cleanup
Review the OID container in Active Directory and remove any OIDs not referenced by an active certificate template.
Technical Finding: Orphaned OIDs in CN=OID,CN=Public Key Services,CN=Services,CN=Configuration accumulate from deleted or renamed templates. While orphaned OIDs are not directly exploitable, they increase the complexity of the PKI configuration and may cause confusion during incident investigation or template auditing.
Executive Summary: Periodic cleanup of the OID container in Active Directory reduces configuration noise and ensures that the OID namespace accurately reflects the current template inventory. Orphaned OIDs that persist indefinitely are a low-severity indicator of inadequate PKI lifecycle management.
References:
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/manage-certificate-templates
""",

        "Offline Collector" => """
# Offline Collector
The Offline Collector allows Lordalin to assess PKI servers that cannot be reached by the Lordalin workstation — air-gapped servers, isolated network segments, or servers where Remote Registry is disabled. A self-contained collector package is generated, run on the target server by an administrator, and the encrypted result is imported into Lordalin for full assessment.

## Workflow
1. In Assessment → Offline Collector, click Generate Download Package.
2. Copy the generated ZIP file to the target server (USB, secure file share, etc.).
3. Extract the ZIP and read README.txt. Run the collector from an Administrator command prompt: Lordalin_Collector.exe --collect
4. The collector produces a .lordalinpkg file in the same folder.
5. Copy the .lordalinpkg back to the Lordalin workstation.
6. In Assessment → Offline Collector, click Import and select the .lordalinpkg file.
7. Lordalin decrypts, parses, and runs the full assessment against the collected data.

## Security
• Each download package contains a unique one-time AES-256 session key in session.dat. The session key is stored in the Lordalin database (DPAPI-protected) and is consumed on first import — packages cannot be replayed.
• The .lordalinpkg file is AES-256-CBC encrypted. Only the Lordalin instance that generated the package can decrypt it.
• Do not share session.dat. It contains the decryption key for the collection package.
• All import activity is recorded in the Lordalin audit log.

## What the Collector Gathers
The collector runs as Administrator on the target server and collects:
• Registry — all paths needed by assessment controls: LSA, WDigest, SMB signing, firewall profiles, Terminal Services, Netlogon, BitLocker, LLMNR, Windows Update, print spooler, Credential Guard, LAPS, PowerShell script block logging, auto-enrollment, CertSvc, NDES/MSCEP, service existence keys, and all security product service keys
• CA configuration — CertSvc registry tree, certutil CA info and CRL configuration, certificate stores (Root, CA, My)
• IIS configuration — applicationHost.config, app pool accounts, web.config files for enrollment virtual apps, WebHosting certificate store blobs
• OCSP configuration — OCSPSvc registry tree, CA certificate store blobs (used by OCS-010 AIA chain validation)
• NDES — MSCEP registry, RA certificate store, private key ACLs
• GPO data — applied GPO GUIDs from the GP State registry key; each GPO's Registry.pol parsed from SYSVOL; local group policy from the machine's GroupPolicy folder. Written as gpo/gpo_settings.json so all GPO controls (GPO-004, GPO-005, GPO-008, GPO-009) work fully in offline mode.
• Installed products — both 32-bit and 64-bit Uninstall hives
• System info — OS build, product name, installation type
• Windows features — installed server features and roles
• Audit policy — auditpol output
• Services — full service list
• CAPolicy.inf — if present at C:\Windows\CAPolicy.inf

## Assessment Parity
Offline-collected findings are assessed using the same controls as live-scanned servers. The Source column in Assessment → Overview shows "Offline Collection (YYYY-MM-DD)" for all findings derived from an offline package — the date is when the collection was run on the target server, not when it was imported.

## Collector Log
After import, click the session row in the Offline Collector list to view the full collector.log embedded in the package. The log shows every collection step, any warnings (e.g. GPO SYSVOL not reachable), and the final file count.

## Single-Use Packages
Each generated package is single-use. If you need to re-collect (e.g. after remediation), generate a new package. The old session remains in the list marked as imported.
⚠ The collector must be run as Administrator. Double-clicking the exe from Explorer will not work — open an Administrator command prompt first.
""",

        "Orphaned Keys" => """
# Orphaned Keys
An orphaned key is a private key file on disk that no longer has a corresponding certificate in the Windows certificate store. Lordalin scans both the legacy CryptoAPI (CSP) and modern CNG/KSP key directories on each assessed server and flags any key file that is not referenced by any certificate in the LocalMachine store.

## Why Orphaned Keys Accumulate
  • Certificate deleted via MMC snap-in, certutil -delstore, or PowerShell's Remove-Item / X509Store.Remove() — these tools remove the certificate from the store but leave the private key file on disk
  • Certificate renewed or replaced without explicitly cleaning up the old key container
  • Profile migration or USMT transfer breaks the link between a certificate and its key
  • Enterprise enrollment cycles that re-key on renewal without purging the previous container

## Key Storage Locations
Lordalin scans both provider stores on every assessed server:

Legacy CryptoAPI (CSP) keys — Machine store:
  • C:\ProgramData\Microsoft\Crypto\RSA\MachineKeys

CNG / KSP keys — Machine store:
  • C:\ProgramData\Microsoft\Crypto\Keys

In both cases the filename on disk matches the Unique Container Name property of the certificate. When no certificate in any LocalMachine store references a file, Lordalin flags it as orphaned.

## How Lordalin Detects Orphaned Keys
Lordalin reads the key directory on each server via the admin share (\\server\C$\...) and compares every filename against the unique container names of all certificates in the LocalMachine\My, LocalMachine\Root, and LocalMachine\CA stores. Files with no matching certificate are reported as orphaned.

ℹ Note on CNG keys: In .NET, HasPrivateKey may return True even when PrivateKey is null, because .NET's X509Certificate2 has limited CNG access. Lordalin resolves the container name via certutil rather than relying on the .NET property.

## Interpreting the Findings
Each orphaned key finding shows:
  • Server name and key directory path
  • File age (days since last write) and size
  • Provider type (RSA/CSP or CNG/KSP)
  • File creation and last-modified timestamps

Key files more than 90 days old with no associated certificate represent confirmed maintenance debt. Very recent orphans (< 7 days) may indicate an in-progress certificate renewal cycle.

## Remediation
Once confirmed as orphaned, key containers can be removed with certutil -delkey.

For CNG/KSP keys:
  certutil -delkey -csp "Microsoft Software Key Storage Provider" "<KeyContainerName>"

For legacy RSA/CSP keys:
  certutil -delkey "<KeyContainerName>"

ℹ -delkey is a hidden certutil command — it does not appear in certutil /? output but is fully supported.

To re-link a certificate to an existing key (if the cert is still in the store but the link is broken):
  certutil -repairstore my <thumbprint>

## Deleting from Lordalin
Select an orphaned key finding in Assessment → server → Orphaned Keys sub-tab and use the Delete button. A confirmation dialog is shown followed by a TOTP (one-time code) prompt. All deletions are recorded in the Audit Log with server, file name, key type, age, size, and the authenticating user.

## References
See Settings → App Settings → Reference — search "Orphaned" for direct links to:
  • Key Storage and Retrieval (Microsoft Learn) — official CNG/CSP directory structure reference
  • CNG key container name resolution (sysadmins.lv) — deep dive on linking key files to certificates
  • Deleting certificates with private keys in PowerShell (sysadmins.lv) — explains why standard tools leave orphaned keys behind
""",

        "Controls" => """
# Assessment Controls

Lordalin's Assessment grades your ADCS infrastructure against a library of named controls organised by family. Each control represents one measurable risk or health condition, with a fixed severity, a defined data source, a deterministic pass/fail test, and guidance for remediation. The same controls populate the Assessment grid, the exported PKI Assessment Report, and the accepted-risk history.

## How to Read This Section
Select a family on the left to see the controls in that family. Each family page lists every control in the family with:
  • Control ID (the stable identifier — e.g. CA-002)
  • Severity when the control fails (Critical / High / Moderate / Low / Informational / Good / NA)
  • What the control measures
  • Where Lordalin sources the data (registry, LDAP, certutil, event log, survey response, offline collection)
  • How the pass / fail decision is made

## Data Sources
Findings are generated from one or more of:
  • Remote registry (HKLM\SYSTEM\CurrentControlSet\…) reached via SMB admin shares
  • Active Directory LDAP queries (Configuration naming context, NTAuth, OID containers)
  • certutil invocations against each CA
  • Windows Event Log (CertSvc, OCSPSvc, Security)
  • CA database queries (RequestID, template, requester, disposition)
  • Offline Collector packages for air-gapped servers (see Help → Assessment → Offline Collector)
  • Operational Readiness Survey answers (documented policy and procedure)

## Severity Model
  • Critical — immediate exposure; attack surface exploitable without further prerequisites.
  • High — significant risk; should be remediated within a planning cycle.
  • Moderate — notable finding; warrants tracked remediation.
  • Low — minor hygiene; address opportunistically.
  • Informational — advisory; no risk implied.
  • Good — control passes.
  • NA — the control does not apply to this role or scope (e.g. scheduled tasks on an offline Root CA).

## Accepting Risk
Any non-Good finding can be marked as "Risk Accepted" in Assessment → Overview → right-click. Acceptance requires approver name + date and is recorded in the audit log. Accepted findings appear with a shield icon and are excluded from the severity rollup in the next scan.
""",

        "Controls — CA" => """
# Controls — Certificate Authority (CA)
The CA family covers the operational health and structural integrity of each Enterprise CA: service availability, certificate validity, CRL publication, database backups, scheduled maintenance, and hardening of the RPC/DCOM management surface. Controls are primarily registry-driven (HKLM\SYSTEM\CurrentControlSet\Services\CertSvc\Configuration) with supporting certutil invocations and Application Event Log inspection.

## Measurement
Lordalin opens the CA's `Configuration\<CAName>` registry hive over SMB admin shares, reads the relevant DWORDs / REG_BINARY values, and (where applicable) invokes `certutil -config <CA> -getconfig` or `-backup` to confirm the reported state matches actual CA behaviour. Event Log IDs 213/210 (ESENT backup) are queried for backup freshness; EncryptData and InterfaceFlags bits are read from the service registry tree.

## Controls in this family
  • CA-001 — CA Connectivity and Service Availability — CertSvc is installed, enabled (Automatic start), and running on each CA host.
  • CA-002 — CA Certificate Lifetime — Renewal Threshold Breached — the CA's own certificate has less than 50% of its validity remaining.
  • CA-003 — Root CA Certificate Chain Integrity Failure — chain validation from an Issuing CA to the Root CA certificate is broken.
  • CA-004 — Certificate Services Startup Configuration Not Automatic — CertSvc StartType is Manual or Disabled.
  • CA-005 — CA Audit Logging Incomplete or Disabled — AuditFilter missing required flags (start/stop, issue, revoke, property change, role change).
  • CA-006 — CRL Publication Period Outside Recommended Range — CRLPeriodUnits × CRLPeriod exceeds the recommended window for the CA role.
  • CA-008 — CRL Overlap Period Misconfigured — CRLOverlapUnits insufficient relative to the publication period.
  • CA-009 — CRL Validity Window Expired or Near Expiry — currently-published CRL has expired or is within the alert threshold.
  • CA-010 — Issued Certificate Validity Period Outside Recommended Range — ValidityPeriod / ValidityPeriodUnits exceed CA/B Forum guidance for the intended use.
  • CA-013 — CA Private Key Not Protected by HSM — the CA's key provider is a software CSP/KSP, not a hardware-backed one.
  • CA-014 — AIA/CDP URLs Embed CA Server Hostname — CACertPublicationURLs or CRLPublicationURLs contain the literal CA hostname instead of a well-known PKI endpoint.
  • CA-017 — IIS Co-located on CA Server — W3SVC present on a CA host expands attack surface.
  • CA-018 — CA Co-located with a Domain Controller — CertSvc and NTDS on the same server.
  • CA-020 — Single Enterprise CA — no redundancy / DR replica.
  • CA-021 — Enterprise Root CA Actively Issuing — self-signed root CA online and issuing end-entity certs.
  • CA-022 — Non-CA Role Detected on CA Server — additional Server roles (file, print, RDS, etc.) running on a CA host.
  • CA-026 — Certificate Authority Web Enrollment — /certsrv exposed.
  • CA-027 — CA Computer Account in Cert Publishers — CA host in the Cert Publishers group via computer account (privilege escalation path).
  • CA-028 — CA Backup Frequency — transaction log accumulation indicates backup cadence insufficient.
  • CA-029 — Lordalin Scheduled Tasks — Backup / Cleanup / Defrag registered on each CA host.
  • CA-030 — CA Database Drive — CA database colocated on the OS drive.
  • CA-031 — CA Transaction Log Volume — *.log file count > 200 by default (App Settings → PKI Servers).
  • CA-032 — CA RPC Encryption — InterfaceFlags has IF_ENFORCEENCRYPTICERTREQUEST (0x200) set.
  • CA-033 — CA Published Template Missing in AD — published template short name has no matching object in CN=Certificate Templates.
""",

        "Controls — OCSP" => """
# Controls — OCSP (Online Responder)
The OCSP family covers the Windows Online Responder role: OCSPSvc service state, signing certificate validity, AIA distribution, HSM key storage, HTTP transport, audit logging, and revocation configuration coverage for each issuing CA.

## Measurement
Lordalin reads `HKLM\SYSTEM\CurrentControlSet\Services\OCSPSvc\Responder\<config>` for each revocation configuration, parses the signing certificate from the LocalMachine My store (filtered by EKU id-kp-OCSPSigning 1.3.6.1.5.5.7.3.9), and cross-references the configured AIA URLs against each CA certificate's own AIA extension. Co-location with a CA is flagged by comparing OCSP and CA host names.

## Controls in this family
  • OCS-001 — OCSP Responder Service — OCSPSvc installed and Automatic.
  • OCS-002 — OCSP IIS Transport — IIS application hosting the Responder endpoint.
  • OCS-003 — OCSP Co-located with CA — OCSP and CA on the same host.
  • OCS-004 — OCSP Signing Certificate — signing cert present and valid; each Revocation Configuration's cert is identified by name.
  • OCS-005 — OCSP Signing Certificate Key Storage — HSM / software key provider.
  • OCS-006 — OCSP Revocation Configuration — a configuration exists for each Issuing CA.
  • OCS-007 — OCSP HTTP Binding — endpoint reachable over HTTP.
  • OCS-008 — OCSP Audit Logging — AuditFilter configured on the Responder service.
  • OCS-009 — OCSP Signing Certificate Coverage — every CA has a responder config with a valid signing cert.
  • OCS-010 — OCSP AIA in CA Certificates — each Issuing CA's certificate carries the OCSP AIA URL; Root CAs must not.
""",

        "Controls — NDES" => """
# Controls — NDES (Network Device Enrollment Service)
NDES controls cover the SCEP enrollment server used by network devices and MDM connectors. Checks span service presence, challenge-password requirements, RA certificate health, and alignment with Microsoft Intune Certificate Connector patterns.

## Measurement
Lordalin reads `HKLM\SOFTWARE\Microsoft\Cryptography\MSCEP\` and `HKLM\SOFTWARE\Microsoft\Cryptography\Defaults\Provider\…` on the NDES host, enumerates the RA certificates in the LocalMachine My store filtered by the Certificate Request Agent EKU, and inspects the IIS applicationHost.config for the /certsrv/mscep virtual directory.

## Controls in this family
  • NDS-001 — NDES (MSCEP) Not Configured — MSCEP registry keys absent / incomplete.
  • NDS-002 — IIS on NDES Server Requires Hardening — /certsrv/mscep not configured for HTTPS-only.
  • NDS-003 — NDES Exposing Plaintext HTTP Binding — port 80 binding for SCEP.
  • NDS-004 — Intune Certificate Connector Not Deployed — Microsoft Intune Connector absent where cloud enrollment is in use.
  • NDS-005 — NDES Challenge Password Not Required — EnforcePassword=0 or static challenge.
  • NDS-006 — NDES Using Deprecated Signing Hash Algorithm — SHA1 hash negotiated.
  • NDS-007 — NDES Allows Client-Supplied Certificate Extensions — AllowUserDefinedExtensions or AllowEncryptedCMC.
  • NDS-008 — NDES Enrollment Agent Key Storage Provider Unverified — RA key provider not HSM-backed.
  • NDS-009 — NDES Signer Hash Algorithm — configured hash deprecated.
  • NDS-010 — Orphaned OID Objects in AD — cnOid objects left behind by uninstalled NDES.
  • NDS-011 — NDES Default Certificate Templates — stock SCEP templates in use rather than customer-defined.
  • NDS-012 — NDES RA Certificate Expiry — Certificate Request Agent certificate expiry window.
""",

        "Controls — Templates" => """
# Controls — Certificate Templates (TPL)
Template controls assess every enterprise template published to the CA: issuance requirements, subject-name flags, autoenrollment permissions, signing EKUs, and validity periods. Each template is compared against the Microsoft defaults and against known misuse patterns.

## Measurement
Lordalin enumerates templates from `CN=Certificate Templates,CN=Public Key Services,CN=Services,CN=Configuration,…` via LDAP, reads msPKI-Enrollment-Flag, msPKI-Certificate-Name-Flag, pKIExtendedKeyUsage, pKIExpirationPeriod, and the AD ACL on each template object. Published templates per CA are cross-referenced against certutil -config -dstemplate.

## Controls in this family
  • TPL-001 to TPL-014 cover the following patterns: stock vs. modified templates, CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT, autoenroll grants to wide groups, excessive validity periods, weak key algorithm / length, missing approval requirements, EKU lists that enable ESC misuse, and abandoned template objects.
  • TPL-015 — Custom Template — No Issues Found — positive finding indicating a customer-defined template that passes every TPL-*  check.

## Certificate Template Creation — Attribute Matrix
Reference for the AD certificate template (pKICertificateTemplate) attributes seen in a certutil -dsTemplate dump. Editable = a configurable template property (Yes) versus AD/system-maintained metadata you should not hand-edit (No). See the notes for the nuanced ones.

| Attribute | Editable | Purpose / definition |
|---|---|---|
| objectClass | No | Defines the object as top + pKICertificateTemplate. Class definition. |
| cn | No (1) | Internal template name (no spaces). Identity of the object. |
| name | No (1) | Mirrors cn. |
| displayName | Yes | Friendly name shown in the Certificate Templates MMC. |
| distinguishedName | No | Derived from cn and location under Public Key Services. |
| instanceType | No | AD object instance type (writable head = 4). System. |
| whenCreated | No | Creation timestamp. System. |
| whenChanged | No | Last-modify timestamp. System. |
| uSNCreated | No | Update sequence number at creation. Replication metadata. |
| uSNChanged | No | Update sequence number at last change. Replication metadata. |
| showInAdvancedViewOnly | Yes | Hides the object from default ADUC views. |
| nTSecurityDescriptor | Yes | The ACL: who can Read / Enroll / Autoenroll / Write the template. |
| objectGUID | No | Immutable unique object identifier. |
| objectCategory | No | Schema class pointer (PKI-Certificate-Template). |
| revision | No (2) | Major version. Auto-incremented by the system on edit. |
| msPKI-Template-Minor-Revision | No (2) | Minor version. Auto-incremented on edit. |
| msPKI-Template-Schema-Version | Yes (3) | Template generation (1-4). Writable but coupled to compatibility/feature choices. |
| flags | Yes | General template flags (e.g. PUBLISH_TO_DS, AUTO_ENROLLMENT, EXPORTABLE_KEY). |
| pKIDefaultKeySpec | Yes | Legacy CAPI key spec: 1 = AT_KEYEXCHANGE, 2 = AT_SIGNATURE. |
| pKIKeyUsage | Yes | Key Usage extension bits stamped into issued certs. |
| pKIMaxIssuingDepth | Yes | pathLenConstraint for CA templates. Inert on end-entity templates. |
| pKICriticalExtensions | Yes | OIDs of extensions marked critical in issued certs. |
| pKIExpirationPeriod | Yes | Validity period of issued certs (binary FILETIME-delta). |
| pKIOverlapPeriod | Yes | Renewal window before expiry (binary FILETIME-delta). |
| pKIExtendedKeyUsage | Yes | EKU OIDs (V1-style purpose list). |
| pKIDefaultCSPs | Yes | Ordered list of cryptographic providers (CSP/KSP). |
| dSCorePropagationData | No | Replication propagation timestamps. System. |
| msPKI-RA-Signature | Yes | Number of registration-authority (enrollment-agent) signatures required. |
| msPKI-Enrollment-Flag | Yes | Enrollment behavior bitmask (manager approval, autoenroll, SID-ext suppression, etc.). |
| msPKI-Private-Key-Flag | Yes | Private-key handling + minimum CA/client OS version nibbles. |
| msPKI-Certificate-Name-Flag | Yes | Subject and SAN sourcing (build-from-AD vs enrollee-supplied). |
| msPKI-Minimal-Key-Size | Yes | Minimum key size (e.g. 2048). |
| msPKI-Cert-Template-OID | No | Immutable OID identifying this template. Set at creation. |
| msPKI-Certificate-Application-Policy | Yes | Application Policy OIDs (V2+ equivalent of EKU). |

Notes:
  • (1) cn / name — set once at creation and effectively immutable. Renaming a template means creating a new object; you cannot rewrite these in place without breaking references.
  • (2) revision / msPKI-Template-Minor-Revision — system-maintained and auto-incremented when a template is edited. Writable via ADSI (admins sometimes bump them deliberately to force autoenrollment re-issue), but not normal configure-the-template properties.
  • (3) msPKI-Template-Schema-Version — writable, but not a free-form value: it is tied to the template generation and to the compatibility settings (which also live in the version nibbles of msPKI-Private-Key-Flag). Schema 4 is the ceiling; 2012 / 2012 R2 / 2016 / 2019 / 2022 all share schema 4.
""",

        "Controls — CDP" => """
# Controls — CRL Distribution Point (CDP)
CDP controls check that every CRL Distribution Point endpoint advertised in CA or issued-certificate CDP extensions is reachable, serves a freshly published CRL, and carries the expected signer. Dedicated CDP hosts are validated for HTTP hardening and TLS configuration.

## Measurement
For every distinct URL observed in CRLPublicationURLs and in issued certificates, Lordalin performs an HTTP HEAD + GET, parses the returned CRL, verifies its signature against the appropriate CA certificate, and compares ThisUpdate/NextUpdate against thresholds. LDAP URLs are resolved via AD queries rather than HTTP.

## Controls in this family
  • CDP-* entries cover: CRL reachability (HTTP/HTTPS/LDAP), CRL freshness (ThisUpdate recency), overlap validity, signer chain integrity, mixed protocols within a single chain, and delta CRL publication when the base CRL validity is long.
""",

        "Controls — Active Directory" => """
# Controls — Active Directory (ADS)
AD-side controls assess the AD schema objects that carry PKI state: CN=Certificate Templates, CN=NTAuthCertificates, CN=Public Key Services container ACLs, and the Domain Controllers' audit policy for those objects.

## Measurement
Lordalin reads the Configuration naming context via LDAP with the running user's credentials, enumerates children of the Public Key Services container, reads nTSecurityDescriptor on each object, and resolves well-known SIDs to names. Domain Controllers' audit policy is extracted from `auditpol /get /subcategory:Directory Service Changes` on each DC (offline collection covers this when DCs are air-gapped).

## Controls in this family
  • ADS-001 — Template Container Auditing — SACL on CN=Certificate Templates logs modifications.
  • ADS-002 — DC Registry Object Access Audit — subcategory enabled so AD object creation/deletion events surface.
  • ADS-003 — Audit Policy Conflict — Classic + Advanced audit policy both configured (breaks Advanced categories).
""",

        "Controls — OS Hardening" => """
# Controls — OS Hardening (OS)
OS controls assess the underlying Windows host on every CA, OCSP, NDES, CDP, and MGMT server. Coverage includes local security policy, authentication protocols, credential theft protections, RDP, firewall, audit policy, BitLocker, LAPS deployment, PowerShell logging, and SMB transport integrity / confidentiality.

## Measurement
Lordalin reads local policy directly from the appropriate registry hives: `HKLM\SOFTWARE\Microsoft\Windows\…`, `HKLM\SYSTEM\CurrentControlSet\Control\Lsa`, `HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters`, `HKLM\SYSTEM\CurrentControlSet\Services\TermService`, plus Credential Guard / Device Guard settings under `HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard`.

## Controls in this family
  • OS-001 Operating System — baseline OS version check.
  • OS-002 SMB Signing — RequireSecuritySignature.
  • OS-003 Remote Desktop — RDP enabled and NLA required.
  • OS-004 AutoLogon — DefaultPassword absent from Winlogon.
  • OS-005 User Account Control — EnableLUA and ConsentPromptBehaviorAdmin.
  • OS-006 Windows Firewall — all three profiles enabled.
  • OS-007 NTLM Level — LmCompatibilityLevel ≥ 5.
  • OS-008 LSA Protection — RunAsPPL.
  • OS-009 Guest Account — disabled.
  • OS-010 Local Group Membership — Administrators / RDP Users hygiene.
  • OS-011 OS Audit — advanced audit categories configured.
  • OS-012 Registry Access — HKLM\SAM / SECURITY ACL hardened.
  • OS-013 BitLocker — volume encryption on data drives.
  • OS-014 WDigest Authentication — UseLogonCredential=0.
  • OS-015 Print Spooler — disabled on PKI hosts.
  • OS-016 LLMNR — MulticastNameResolution=0.
  • OS-017 Windows Update — service enabled.
  • OS-018 Account Lockout — LSA lockout threshold configured.
  • OS-019 CA Role Separation — CA Administrator and Certificate Manager are distinct accounts.
  • OS-020 CertSvc Service Account — Managed Service Account or gMSA, not a user account.
  • OS-021 GPO Audit Policy Conflict — Classic + Advanced audit both set.
  • OS-022 Firewall Rule Adequacy — adequate inbound rules for enrollment / CDP.
  • OS-023 Credential Guard — VBS + Credential Guard enabled.
  • OS-024 LAPS Deployment — modern or legacy LAPS.
  • OS-025 PowerShell Script Block Logging — enabled.
  • OS-026 PowerShell Module Logging — enabled.
  • OS-027 SMB Encryption — EncryptData=1 on LanmanServer.
  • OS-028 WinHTTP Proxy — direct internet access (no proxy) for PKI endpoints (CRL/AIA/OCSP/SCEP).
  • OS-029 Replace a Process-Level Token — SeAssignPrimaryTokenPrivilege restricted to LOCAL/NETWORK SERVICE; blocks the Potato/PrintSpoofer privilege-escalation primitive (T1134).
  • OS-030 Microsoft MAPS Telemetry — Defender cloud reporting set to Advanced (=2); prerequisite for Block-At-First-Sight.
  • OS-031 Print Spooler RPC Privacy — RpcAuthnLevelPrivacyEnabled=1; mitigates CVE-2021-1678 NTLM relay and PrintNightmare-related Spooler exploitation.
  • OS-032 Proxy Authentication Schemes — DisableProxyAuthenticationSchemes=0xFFFFFFFF; disables Basic/NTLM/Digest/Negotiate proxy auth (AitM credential-theft hardening).
  • OS-033 CLFS Logfile Authentication — Authentication\\Enabled=1; mitigates the kernel CLFS exploitation chain (CVE-2022-37969, CVE-2023-23376, CVE-2023-28252, CVE-2024-49138 — all CISA KEV).
""",

        "Controls — Group Policy" => """
# Controls — Group Policy (GPO)
GPO controls examine every GPO applied to each PKI host: conflicting settings (the same key set with different values in multiple GPOs), role-inappropriate values, duplicate definitions, and certificate distribution via policy that doesn't match the current trust anchors.

## Measurement
Lordalin reads the applied-GPO GUIDs from `HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\State\Machine\Extension-List`, resolves GUIDs to GPO display names via LDAP, then parses `\\domain\SYSVOL\<domain>\Policies\{GUID}\Machine\Registry.pol` for each to reconstruct the effective registry policy. Local group policy is read from the host's own `%SystemRoot%\System32\GroupPolicy\Machine\Registry.pol`.

## Controls in this family
  • GPO-002 — GPO Expired Certificate — a root / intermediate cert distributed by GPO has passed NotAfter.
  • GPO-003 — GPO Unknown-Origin Certificate — a cert in a Trust Distribution GPO does not chain to any known CA.
  • GPO-004 — GPO Setting Conflict — the same registry path+value defined with different data in two or more GPOs.
  • GPO-005 — GPO OS-Inappropriate Settings — a server-only setting applied to a workstation GPO or vice versa.
  • GPO-006 — GPO Certificate Distribution Outside Default Domain Policy — trust anchors distributed by a non-default GPO.
  • GPO-007 — GPO Non-Assessed-CA Certificate — a distributed cert belongs to a CA not in the assessed scope.
  • GPO-008 — GPO Duplicate Settings — same key+value+data present in multiple GPOs (noise).
  • GPO-009 — GPO Role-Mismatch Settings — settings scoped to a role the target server does not hold.
""",

        "Controls — Security & ESC" => """
# Controls — Security Controls & ESC Template Vulnerabilities
This family groups two related control groups that address certificate-based attack paths and the security-monitoring posture around PKI hosts. ESC controls (Enterprise Certificate Security) are derived from SpecterOps' "Certified Pre-Owned" research and cover template / CA misconfigurations that enable domain privilege escalation. SEC controls cover SIEM / EDR agent presence and centralised alerting.

## Measurement
ESC evaluation inspects template enrollment flags, SAN-supply flags, issuance requirements, and EKU lists; CA evaluation covers EDITF_ATTRIBUTESUBJECTALTNAME2, enrollment-agent template grants, and vulnerable defaults. SEC evaluation looks for the standard SIEM forwarder services (Splunk UF, Azure Monitor Agent, MMA / OMS, Elastic Agent, QRadar, LogRhythm, Wazuh) in the host's service table and cross-references SIEM agent presence with the expectation that PKI hosts in scope forward to a central collector.

## Controls in this family
  • ESC-001 to ESC-015 — template + CA misconfigurations enabling domain privilege escalation via certificate issuance (SAN supply, enrollment agents, vulnerable defaults, ESC9 SID-binding bypass, ESC8 / ESC11 NTLM relay to CES / ICPR, ESC13 group OID abuse, ESC14 / ESC15 SAN bypass, ESC6 EDITF_ATTRIBUTESUBJECTALTNAME2).
  • SEC-001 — Splunk forwarder, Azure Monitor Agent, or equivalent present.
  • SEC-002 — SIEM Agent — at least one supported forwarder service is installed and running on every assessed host.
""",

        "Controls — Survey" => """
# Controls — Operational Readiness Survey (SRV)
The Survey family codifies policy and procedure questions that cannot be measured automatically — has the Root CA key been backed up to offline media? Is there a Certificate Policy document? Are CA admins PAM-managed? Answers are captured in Assessment → Survey, persisted in the DB, and aggregated into the same finding grid as automated controls.

## Measurement
Survey answers are stored per question ID in the audit database. A missing answer becomes an "Informational" finding prompting the user to respond; a "bad" answer (No for most questions, Yes for BadOnYes questions such as "Is the Root CA hosted on a production hypervisor?") surfaces at the severity configured on the question definition. Some questions support checkbox answer sets (e.g. backup frequency: Daily / Weekly / Monthly / Custom) with a free-text Custom field.

## Controls in this family
  • SRV-001 — HSM Key Protection — are offline (Root) CA keys HSM-protected?
  • SRV-002 — Root CA Hosted in Production Hypervisor.
  • SRV-003 — CA Backup Process documented.
  • SRV-004 — CA Backup Restore Testing cadence.
  • SRV-005 — Certificate Policy (CP) documented.
  • SRV-006 — CP Public Availability.
  • SRV-007 — Certification Practice Statement (CPS) documented.
  • SRV-008 — CPS Public Availability.
  • SRV-009 — Certificate Lifecycle Management.
  • SRV-010 — Change Management.
  • SRV-011 — Privileged Access Workstation for PKI ops.
  • SRV-012 — Tiered AD Model.
  • SRV-013 — Privileged Access Management for CA admin accounts.
  • SRV-014 — SIEM Monitoring of PKI events.
  • SRV-015 — Incident Response Plan.
  • SRV-016 — Recent PKI Audit.
  • SRV-017 — Offline CA Access Procedure.
  • SRV-018 — Offline CA Physical Security.
  • SRV-019 — Offline CA Redundancy.
  • SRV-020 — Key Compromise Response.
  • SRV-021 — Key Generation Ceremony.
  • SRV-022 — Retired Key Destruction.
  • SRV-023 — PKI Incident Response Plan.
  • SRV-024 — Post-Quantum Migration Planning.
  • SRV-025 — CA Admin Departure Process.
  • SRV-026 — Root CA Activation Logging.
""",

        "Controls — Management" => """
# Controls — Management (MGT)
The Management family covers workstation-side readiness for running Lordalin and performing ADCS administration: RSAT tools installed, PowerShell modules available, and network reachability to all assessed CAs.

## Controls in this family
  • MGT-001 — ADCS RSAT Tools — AD CS management console (certsrv.msc), Online Responder console (ocsp.msc), Certificate Templates MMC (certtmpl.msc), and PKI View (pkiview.msc) present. When MGT-001 fails the other roles (CA, OCSP, NDES) remain assessable, but remediation commands shown in Recommendation text assume the tools are installed.
""",

        "IIS Certificates_REMOVED" => """
# IIS Certificates — WebHosting Store Accumulation

## The Issue
Windows maintains two separate certificate stores on IIS servers. The Personal store ("MY") holds the machine's own certificates and is the store visible in the Certificates snap-in (certlm.msc) under Personal → Certificates. A second store called WebHosting exists alongside it and is used exclusively by IIS to manage SSL/TLS bindings. When IIS renews or replaces a certificate, the old certificate is not automatically removed from the WebHosting store. Over time — particularly on long-running servers or servers subject to frequent certificate renewals — the WebHosting store can accumulate dozens of expired certificates that are invisible through the standard MMC Personal view.

ℹ The WebHosting store is not shown in certlm.msc Personal. To view it in MMC, open Certificates (Local Computer), right-click Certificates, choose Find Certificates, or add the WebHosting store explicitly via File → Add/Remove Snap-in → Certificates → Local Computer, and select Certificate stores on this computer → WebHosting.

## Why It Matters
• Discovery confusion — Automated tools and monitoring scripts that enumerate the Personal store may report certificate counts and expiry dates that appear to match, while the WebHosting store silently holds a much larger inventory of expired material
• Audit drift — Expired certificates in the WebHosting store are real registry entries. During a security audit or penetration test, these entries may be misinterpreted as active certificates and inflate the apparent attack surface
• Private key orphaning — Some older IIS certificate bindings leave orphaned private key containers on disk even after the certificate expires. Over years of accumulation, these use disk space and add noise to cryptographic key inventories
• Compliance scope — CIS and NIST controls around certificate inventory and key management expect the operational inventory to reflect reality. A WebHosting store containing 30 expired certificates when only 2 are active is a documentation and evidence gap
• Renewal interference — In rare cases, large numbers of orphaned entries in the WebHosting store have caused IIS binding resolution to slow down or fail during service restart, as IIS enumerates all entries in the store at startup

## Affected Roles
The WebHosting store is present on any Windows server running IIS. In a PKI infrastructure this means:
• NDES (Network Device Enrollment Service) — uses IIS for the MSCEP and MSCEP_admin endpoints
• CEWS (Certificate Enrollment Web Service) — IIS-hosted enrollment proxy
• CEPS (Certificate Enrollment Policy Service) — IIS-hosted policy endpoint
• Any CDP or AIA distribution point hosted on IIS
• General-purpose web servers that host PKI-related content (OCSP, CRL, documentation)

## How to Verify Locally (Registry)
The WebHosting store is backed directly by the Windows registry. Each certificate in the store has a subkey whose name is the certificate thumbprint (uppercase hex, no spaces or colons).

Registry path:
HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\SystemCertificates\WebHosting\Certificates

To inspect or clean the store on a server without Lordalin:

1. Open regedit.exe as Administrator
2. Navigate to: HKLM\SOFTWARE\Microsoft\SystemCertificates\WebHosting\Certificates
3. Each subkey is one certificate. The subkey name is the SHA-1 thumbprint
4. To read the certificate, open the subkey and export or inspect the Blob binary value (PropId 32 within the blob is the DER-encoded certificate)
5. To delete an expired certificate, right-click the thumbprint subkey and choose Delete

Alternatively, use PowerShell to list all certificates in the WebHosting store and identify expired ones:

  $store = New-Object System.Security.Cryptography.X509Certificates.X509Store("WebHosting", "LocalMachine")
  $store.Open("ReadOnly")
  $store.Certificates | Select-Object Subject, Thumbprint, NotAfter | Sort-Object NotAfter
  $store.Close()

To delete all expired WebHosting certificates via PowerShell (run as Administrator):

  $store = New-Object System.Security.Cryptography.X509Certificates.X509Store("WebHosting", "LocalMachine")
  $store.Open("ReadWrite")
  $expired = $store.Certificates | Where-Object { $_.NotAfter -lt (Get-Date) }
  foreach ($c in $expired) { $store.Remove($c) }
  $store.Close()
  Write-Host "Removed $($expired.Count) expired certificate(s) from WebHosting store"

⚠ Before deleting, confirm that no active IIS binding is using the certificate. Run netsh http show sslcert to list all active bindings and cross-reference thumbprints before removing anything.

## Auto-Rebind Risk
IIS has an automatic certificate rebind feature. When auto-enrollment renews a certificate (the new certificate lands in the MY store), IIS detects the renewal relationship and updates the HTTPS binding to point to the new thumbprint. This rebind runs on a schedule and at IIS service restart — it does not happen instantly.

The risk window: if auto-enrollment has run and placed a new certificate in MY but IIS has not yet processed the rebind, the active HTTPS binding still references the old (now expired) thumbprint in the WebHosting store. If the old certificate is deleted before rebind fires, two things happen:
1. The current binding immediately stops working — IIS cannot locate the certificate for the active SSL endpoint
2. The rebind itself may silently fail — it can no longer find the source certificate it was tracking, so the renewal relationship is lost and the binding is not updated

To check whether a pending rebind is in progress before deleting:
  netsh http show sslcert
Compare the Certificatehash values against the thumbprints of the certificates you intend to delete. Any certificate whose thumbprint appears as an active binding must not be deleted until IIS has completed the rebind.

To force IIS to process a pending rebind immediately, restart the World Wide Web Publishing Service:
  net stop w3svc && net start w3svc

After restart, run netsh http show sslcert again and verify the binding now references the new thumbprint before deleting the old expired certificate.

## How Lordalin Protects Against This
When using the Delete Expired (WebHosting) bulk-delete button, Lordalin automatically identifies expired WebHosting certificates that are still the active IIS binding (Purpose column shows IIS SSL Binding). These are excluded from bulk deletion and a warning is shown explaining that auto-rebind may be pending. The button count reflects only the certs that are safe to delete. Individual deletion via right-click also shows a warning before removing an active binding certificate.

## Personal Store (MY) — Comparison
For reference, the Personal store that certlm.msc Personal shows lives at:
HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\SystemCertificates\MY\Certificates

Certificates in MY are the machine's own identity certificates and are the ones typically managed through certlm.msc. The WebHosting and MY stores are independent; a certificate can exist in one without being in the other.

## How Lordalin Handles This
On servers with an IIS role (NDES, CEWS, CEPS), Lordalin's Assessment → Certificates tab reads both the MY and WebHosting stores and displays them together, with the Store column indicating the source of each entry. The status bar labels the stores being shown. A Delete Expired (WebHosting) button appears in the toolbar when expired WebHosting certificates are present; it performs a bulk deletion with confirmation and full audit log entry for each removal.
""",

        "App Migration" => """
# App Migration
This guide covers how to move Lordalin to a new server or workstation and restore it to its current operational state. Follow all steps in order.

## What Migrates (included in the backup)
• App settings and PKI server list (registry)
• Accepted risks — survey, assessment, and template (registry + database)
• Audit log, assessment history, cert archive, AppKv cache (database)
• TOTP user registrations (database)
• SMTP, scheduled task names, org info, and all other configuration (registry)
• Local SQLite database (lordalin.db)
• Diagnostic logs (for historical reference)

## What Does NOT Migrate
• Per-user display preferences (dark mode, language) — each user copies their own file (Step 3).
• Update cache — regenerated automatically on first launch.
• GPO SYSVOL cache — regenerated by running a new assessment.

ℹ Activation is automatically preserved when you use the built-in Backup → Migrate → Restore workflow.

---

## Step 1 — Backup and Deactivate on the Source Machine
1. Open Lordalin as Administrator on the source machine
2. Navigate to Settings → App Settings → Application
3. Scroll to the App Migration section
4. Click 💾 Backup Now — select a destination folder when prompted
   Lordalin will export your registry settings, SQLite database, and diagnostic logs into a timestamped backup folder (e.g. LordalinBackup_20260413_143022)
5. After the backup completes, click 🔄 Migrate (this button is only enabled after a fresh backup)
6. Confirm the deactivation warning — this will deactivate Lordalin on the current machine and copy the migration portal link to your clipboard
7. Copy the entire backup folder to a USB drive, network share, or other transfer medium accessible from the new machine

ℹ If your audit database uses an external SQL Server / MySQL / PostgreSQL instead of the built-in SQLite, the backup will not include the database — use your database server's own backup tools separately.

---

## Step 2 — Install Lordalin on the New Machine
1. Run the Lordalin installer on the new machine
2. Launch Lordalin once as Administrator — this seeds the registry keys and creates the folder structure
3. Close Lordalin before proceeding

---

## Step 3 — Restore on the New Machine
1. Copy the backup folder (LordalinBackup_*) to the new machine
2. Open Lordalin as Administrator on the new machine
3. Navigate to Settings → App Settings → Application
4. Scroll to the App Migration section
5. Click 📂 Restore — select the LordalinBackup_* folder when prompted
6. Confirm the restore — Lordalin will import your registry settings and database, then restart automatically

ℹ Per-user display preferences (dark mode, language, last tab) are stored per Windows user account and are not included in the backup. Each user who ran Lordalin on the source machine can manually copy their preferences file:
  Source: %APPDATA%\BrkrOps\Lordalin\usersettings.json
  Destination: same path on the new machine
The SMTP password in this file is encrypted with Windows DPAPI and will not decrypt on a different user account — re-enter it in Settings → App Settings → Email / SMTP after migration.

---

## Step 4 — Verify Activation on the New Machine
1. After the restart, verify that PKI servers, accepted risks, and assessment history are present
2. Open Settings → App Settings → Application and check the activation status
3. If the activation was restored automatically from the backup, you are done — the license continues with the same number of days remaining

If automatic activation restoration did not succeed (e.g. the backup was created without using the Migrate button):
1. Note the new Installation ID shown on screen
2. Visit the license migration portal at https://product.example/migrate.html to obtain a new activation code
3. Enter the activation code in the Activation ID field and click Save & Apply

ℹ Your existing license entitles you to activate on a replacement machine. Visit https://product.example/migrate.html for self-service migration, or contact admin@vendor.example if you need assistance.

---

## Using Restore for Disaster Recovery (Same Machine)
The Restore button can also be used to recover from data loss on the current machine without migrating. Simply click 📂 Restore, select a previous backup folder, and confirm. The application will restart with the restored settings and database. No deactivation or re-activation is needed when restoring to the same machine.

---

## Troubleshooting

## Restore Shows 'Invalid Backup Folder'
The selected folder must contain at least LordalinSettings.reg. Verify you selected the correct LordalinBackup_* folder (not a parent directory).

## Database Not Found After Restore
If the database was in a custom location on the source machine, Lordalin may not find it at the same path on the new machine. Open Settings → App Settings → Database, set the correct path, and click Save & Apply.

## SMTP Notifications Not Working After Migration
SMTP passwords are encrypted with Windows DPAPI using the source user's credentials. Re-enter the SMTP password in Settings → App Settings → Email / SMTP and click Save & Apply.

## TOTP Codes Not Accepted After Migration
TOTP registrations are stored in the database and migrate with the backup. If codes are rejected, verify that the clock on the new machine is synchronized (NTP). TOTP is time-sensitive — a clock drift of more than 30 seconds will cause codes to fail.

## Assessment History Missing
Assessment runs are stored in the database. If history is missing, confirm that the correct lordalin.db file was restored to the correct path and that Lordalin is reading from that path (Settings → App Settings → Data Locations → DB file).
""",

        "Database Migration" => """
# Database Migration
Lordalin ships with an encrypted local SQLite database. When the deployment outgrows a single management host — multiple operators, multiple Lordalin installs sharing state, the CA Sync Service backing an audit pipeline, or simply the need to back the data up alongside the rest of the SQL estate — the live database can be migrated to SQL Server, MySQL / MariaDB, or PostgreSQL. The migration is a **one-time data copy** from SQLite to the chosen engine, followed by a runtime hand-off that points every read and write to the external engine on next launch.

## Where to start
Settings → App Settings → Database. Each engine (SQLite, SQL Server, MySQL, PostgreSQL) has its own tile. Pick the target engine's tile, fill in Server / Port / Database / Username / Password / Auth mode, and click **Test Connection**. A green ✔ confirms Lordalin can reach the engine; a red ✘ shows the exact driver error.

## "Use as primary database" — the single commit path
Once the connection passes Test, tick **Use as primary database** on the target engine's tile. There is no separate "Migrate" button — the checkbox is the only commit path. When you tick it on a non-SQLite engine, Lordalin:
  1. Refuses to proceed if you're not running as Administrator and offers a one-click relaunch (registry writes need elevation; migrating without it leaves a half-state that wedges the next launch).
  2. Pops a confirmation dialog explaining the action. First time: "copy data 1-way from SQLite into <engine>". Already-migrated: "re-point the live connection only"
  3. Saves the connection details (server / db / user / password) to the engine's per-tile slot **before** anything else.
  4. Re-probes the connection with a 5-second timeout. Any failure → status label shows the exact reason → primary engine NOT changed.
  5. Hard-wipes the target database (every table, view, sequence, FK constraint) so the migration always lands on a guaranteed-empty schema.
  6. Runs `ApplyMigrations(target)` to recreate the canonical Lordalin schema in the target dialect.
  7. Copies every row from every user table in SQLite to the target, in 500-row batches, with a live progress count in the status label.
  8. Runs a per-table row-count verification (`source vs target`). Any mismatch aborts before any registry change.
  9. Persists the new connection details to `HKLM\SOFTWARE\BrivaRia\Lordalin` (the public, advertised registry path) AND mirrors the same values into the target engine's `AppKv` table so the GUI and the data agree.
  10. Reads the registry back and compares against the values Save was supposed to write — catches Windows registry virtualisation (writes redirected to `VirtualStore` when the launching token wasn't really elevated). Any mismatch produces a hard error dialog instead of a silent half-state.
  11. Prompts you to restart Lordalin. On Yes, the new process boots elevated and `Program.Main` reads the now-current registry, opens the external engine, and every audit / assessment / settings operation runs against it.

## Reverting to SQLite
The SQLite tile's checkbox **never** requires Administrator. Reverting is the recovery path — if a migration partially fails, or if you want to roll back, you tick **Use as primary database** on the SQLite tile and restart. No elevation. No migration. SQLite remains the safe-default "it always works" state.

## What about my SQLite data after migration?
The migration opens SQLite **read-only** and writes a pre-migration backup (`lordalin.db.pre-migrate-<timestamp>.bak`) plus its `-wal` / `-shm` sidecars next to the live file before any reads. Even a crash mid-migration cannot mutate the source. After a successful migration, the SQLite file is untouched and the backup file remains as a belt-and-braces snapshot — you can delete both after you're satisfied the external engine is healthy.

## Per-engine credentials
The password field at the top of each engine tile is **per-engine**. Switching from MySQL to SQL Server to PostgreSQL does not lose the password you previously typed for MySQL — each engine keeps its own DPAPI-encrypted secret in `HKLM\SOFTWARE\BrivaRia\Lordalin` (slot names `AuditLive<Engine>DbPasswordEnc`). The currently-active engine also mirrors its password into the legacy global slot `AuditLiveDbPasswordEnc` so `Program.Main`'s startup probe finds the right credential without any conditional lookup.

## Startup probe and auto-fallback
On every launch `Program.Main` reads `AuditLiveDbType` from the registry. If it's anything other than `SQLite`, Lordalin opens a connection within an 8-second deadline. If the probe fails (network down, password rotated server-side, schema dropped, etc.) Lordalin **falls back to SQLite for that session** and surfaces a one-time "Live Database Fallback" dialog from the main form explaining the reason. The SQLite file and its backup are still in place; you can fix the connection from the database tile and restart.

## Sanity-checking a migration after the fact
Open the latest verbose log (Settings → Logs, or the file under `%ProgramData%\BrkrOps\Lordalin\Logs\`) and look for:
  • `SetPrimary(<engine>): registry readback OK — values committed` — the registry write actually landed.
  • `Migration verify: all <N> table(s) match source row counts; <M> record(s) copied total.` — every non-empty source table was copied.
  • `Startup: configured live DB '<engine>' probe OK — using as primary` — after restart, the live engine flipped successfully.
  • `LoadAllTotpUsers: liveDb=<engine>, conn=…` — sanity confirmation that subsequent queries hit the new engine.

If any of those lines is missing, the migration didn't fully land. The fallback dialog or the inline status label on the database tile will name the failure mode (auth, network, schema, registry, row-count mismatch).
""",

        "MySQL Setup" => """
# MySQL / MariaDB Setup
Lordalin connects to MySQL 5.7+ or MariaDB 10.4+ via the bundled MySqlConnector driver. The same database can host data from multiple Lordalin installations — Lordalin itself is the only thing writing to its tables, and read concurrency is unrestricted.

## Creating the database and account
Run on the MySQL host as a privileged account (root or DBA equivalent):

```sql
CREATE DATABASE lordalin CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
CREATE USER 'lordalin'@'%' IDENTIFIED BY '<strong-password>';
GRANT ALL PRIVILEGES ON lordalin.* TO 'lordalin'@'%';
FLUSH PRIVILEGES;
```

Notes on the grants:
  • Lordalin needs DDL rights (CREATE/ALTER/DROP TABLE) because the migration tooling re-creates the schema on first use and `ApplyMigrations` adds tables / columns over time. Restrict the user's reach by scoping it to the dedicated `lordalin` database only — don't grant globally.
  • `utf8mb4` is required. Many cert subjects and template descriptions contain non-ASCII characters; `utf8` (the alias for the legacy 3-byte set) silently mangles 4-byte sequences.
  • For Active Directory–integrated MySQL, use a service account and tick **Windows Auth — Service Account** on the MySQL tile. The driver authenticates over the Kerberos PAM plugin if MariaDB / MySQL Enterprise is configured for it; otherwise fall back to SQL Authentication with a strong service-account password.

## Network requirements
  • Default port `3306` (TCP). Lordalin accepts a custom port via the Port field on the tile.
  • TLS is on by default (`SslMode=Required` in the connection string Lordalin builds). The MySQL tile carries a **Require encrypted connection** checkbox — unticking it switches the connection string to `SslMode=None` and raises control **DB-001 — Audit DB Connection Encryption** in the next assessment. Keep TLS on except for short-lived lab tests; on a self-signed certificate, MariaDB / MySQL accepts the connection but chain validation is permissive — pin a CA-signed cert and rotate it as you would any internal service.
  • Open the chosen TCP port from every Lordalin workstation, every CA host (if CA Sync Service is enabled), and the sync service's runtime account if Windows-authenticated.

## Filling in the tile
Settings → App Settings → Database → MySQL:
  • **Server** — the MySQL host's FQDN, e.g. `db01.contoso.com`.
  • **Port** — leave 0 for default (3306) or set explicitly.
  • **Database** — `lordalin` (whatever you used in the `CREATE DATABASE` above).
  • **Username / Password** — the account created above.
  • **Authentication** — SQL Authentication for username + password; Windows Auth — Current User / Service Account for Kerberos-backed deployments.
  • Click **Test Connection** → wait for the green ✔.
  • Tick **Use as primary database** to migrate from SQLite. See Help → Setup → Database Migration for the full migration workflow.

## Engine specifics handled automatically
  • Lordalin's DDL adapter rewrites SQLite types to MySQL equivalents (`TEXT` → `LONGTEXT`, `BLOB` → `LONGBLOB`, `INTEGER PRIMARY KEY AUTOINCREMENT` → `BIGINT AUTO_INCREMENT PRIMARY KEY`) and strips MySQL-forbidden `DEFAULT` clauses on `TEXT`/`BLOB`/`JSON`/`GEOMETRY` columns automatically.
  • `Key` and `Value` are reserved words in MySQL; Lordalin quotes them with backticks (``` `Key` ```) on every read and write.
  • Foreign-key constraints are dropped wholesale before the wipe step on a re-migration so DROP TABLE never trips on ordering.

## Common failure modes
  • `Access denied for user '…'` — wrong password or the user is missing the `lordalin` database grant. Re-run the `GRANT ALL ON lordalin.*` and `FLUSH PRIVILEGES`.
  • `Unable to connect to any of the specified MySQL hosts` — port blocked, MySQL bind-address set to `127.0.0.1`, or `skip-networking` enabled in `my.cnf`. Fix the server config and restart MySQL.
  • `Authentication method 'caching_sha2_password' not supported` — older MySqlConnector vs newer default-auth mismatch. Either change the user's auth plugin to `mysql_native_password` or update the driver (bundled with Lordalin — file a support ticket).
  • Migration aborts with `Post-copy verification failed` — a per-table row count came up short. Look in the verbose log for the table name and check `SHOW TABLE STATUS` for collation or storage-engine issues.
""",

        "PostgreSQL Setup" => """
# PostgreSQL Setup
Lordalin connects to PostgreSQL 12+ via the bundled Npgsql driver. Same general posture as MySQL — Lordalin owns its database, multiple installs can share it for read concurrency, and the engine is configured per-tile.

## Creating the database and account
Run as `postgres` superuser (or your equivalent):

```sql
CREATE DATABASE lordalin ENCODING 'UTF8' LC_COLLATE='en_US.UTF-8' LC_CTYPE='en_US.UTF-8' TEMPLATE=template0;
CREATE USER lordalin WITH PASSWORD '<strong-password>';
GRANT ALL PRIVILEGES ON DATABASE lordalin TO lordalin;
-- Switch to the new database and grant schema-level access for table creation
\c lordalin
GRANT ALL ON SCHEMA public TO lordalin;
```

The two grants matter: the database-level `GRANT ALL` allows connect and table creation; the schema-level `GRANT ALL ON SCHEMA public` is required on PostgreSQL 15+ where the default schema ACL was tightened (the public schema no longer auto-grants `CREATE` to all users).

## Network and TLS
  • Default port `5432` (TCP). Pass a custom port in the tile's Port field.
  • Lordalin sets `SslMode=Require` by default; chain validation is permissive (same posture as MySQL). The PostgreSQL tile carries a **Require encrypted connection** checkbox — unticking it switches the connection string to `SslMode=Disable` and raises control **DB-001 — Audit DB Connection Encryption** in the next assessment. Keep TLS on for any deployment that traverses an untrusted segment; even lab `pg_hba.conf` entries should prefer `hostssl` over `host` so the wire is always encrypted.
  • Add the workstation / CA host IPs to `pg_hba.conf` with `hostssl` and `md5` or `scram-sha-256` for SQL auth, or `gss` for Kerberos. Reload PostgreSQL after editing.

## Filling in the tile
Settings → App Settings → Database → PostgreSQL — same fields as MySQL. Test Connection first, then tick **Use as primary database** to migrate.

## Engine specifics
  • DDL adapter maps `INTEGER PRIMARY KEY AUTOINCREMENT` → `BIGSERIAL PRIMARY KEY`. Reserved-word columns (`"Key"`, `"Value"`) are double-quoted.
  • `DROP TABLE … CASCADE` is used during the pre-migration wipe to clean up dependent objects (views, sequences left behind from prior `BIGSERIAL` columns).
  • `INSERT … ON CONFLICT("Key") DO UPDATE` powers the per-key upsert (`AppKv`) so concurrent Lordalin instances can write without locking each other.

## Common failure modes
  • `permission denied for schema public` (PG 15+) — missed the `GRANT ALL ON SCHEMA public TO lordalin;` step. Run it and retry.
  • `SSL error: certificate verify failed` — `SslMode=Require` doesn't validate the chain, but `Trust Server Certificate=false` (default) does for cipher-list reasons. If the server uses a self-signed cert and you accept the trust, no action needed; otherwise install the chain on the PostgreSQL host.
  • Migration aborts with FK errors — the WipeExternalDb step drops every FK constraint up front. If the error persists, manually run `DROP SCHEMA public CASCADE; CREATE SCHEMA public; GRANT ALL ON SCHEMA public TO lordalin;` and retry.
""",

        "Controls — Foreign Forest" => """
# Controls — Foreign Forest (FRST)
The FRST family covers cross-forest scan operability. They only emit when foreign forests are registered under Settings → App Settings → Configs → Foreign Forests AND the **Scan Foreign Forests** checkbox is ticked on the Overview tab. See Help → Operations → Foreign Forest Scanning for the surrounding workflow.

## Measurement
  • FRST-01 reports whether the LDAP bind to each registered foreign forest succeeded during discovery — same code path that populates the foreign forests' CA list, but evaluated as a per-forest control so the operator can see at-a-glance which forests are reachable and which aren't.
  • FRST-02 reports whether the saved credentials (or the trust-based operator identity) actually have privilege to read each foreign-forest server's registry. The check runs as a credentialed pre-flight `RegistryKey.OpenRemoteBaseKey` against `HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProductName`. Success = `Good`. Access denied / RPC firewall / unreachable = `High`.

## Controls in this family
  • FRST-01 Foreign Forest LDAP Bind — `Good` when LDAP discovery against the forest's root DNS returned a usable configurationNamingContext. `High` (per-forest) when the bind raised an exception; the finding text names the auth mode (trust vs explicit credentials) and the exception class.
  • FRST-02 Foreign Forest Server Scan Privilege — `Good` when the remote-registry probe against a server tagged to a foreign forest returned the expected value. `High` (per-server) when the probe failed; the finding text names the exception and notes that NDS-*, OS-*, and IIS-* controls cannot evaluate this host in this run — only the LDAP-driven controls and CA-cert health probes have meaningful results for it.

## Effect on the per-server score
When FRST-02 reports `High` for a server, the per-server Overview score for that host renders as `N/A` instead of the misleading score-from-partial-data that would otherwise have come from the handful of Good rows the LDAP-only checks still produced. This makes it obvious in the Overview that the host wasn't actually scanned, not that it scored well.

## Remediation pointers
  • FRST-01 — verify the foreign forest's domain controllers are reachable on TCP 389 / 636 from the workstation. Confirm DNS resolves the forest root DNS. Confirm clocks within five minutes. If using explicit credentials, confirm the account isn't locked / expired (`net user <account> /domain` against the foreign DC).
  • FRST-02 — the saved credentials (or trust principal) must be a member of the local Administrators group on the target server, or have the registry / WMI access rights the assessment controls need (Remote Registry service running, RPC firewall open, optional "Remote Enable" on WMI namespaces). For trust-only setups where the trust scopes credentials, save explicit credentials with the required privilege on the foreign-forest entry.
""",

        "Administrator Badge" => """
# Administrator Badge
When Lordalin is launched as Administrator, a white **Administrator** label appears in the title bar next to the Lordalin logo. The badge is a quick at-a-glance signal that destructive operations — registry writes to the public Lordalin settings path, Windows service installation (LordalinCaSync), database migration registry commits, scheduled-task registration — will succeed without UAC re-prompts.

## When it shows
The badge is visible only when the running process token is genuinely elevated. Visibility is driven by `AppSettings.IsRunningAsAdmin()`, which calls `WindowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator)` on the current token (not the user's group membership). A standard-user launch hides the badge entirely.

## Why no UAC prompt on relaunch
UAC prompts fire only when *escalating* from a non-elevated token. If the parent Lordalin process was already elevated and self-restarts (e.g. the post-migration "Restart Lordalin to begin using it" prompt), Windows hands the elevated token to the child without prompting. So the badge appearing on a launch that didn't show UAC isn't a lie — it means a previous step in the launch chain already accepted UAC and the elevation has propagated.

## Verifying the badge isn't lying
Hover the badge — the tooltip shows three independent signals pulled from the Win32 token:
  • **IL (mandatory integrity level)** — `High` = genuinely elevated; `Medium` = standard user; `Low` = sandbox.
  • **ElevType** — `Full` = UAC-elevated this session; `Limited` = the filtered half of a split token; `Default` = UAC disabled OR the built-in Administrator account (both run High by default).
  • **IsAdmin** — the role check that drives badge visibility.

`IL=High` is the unambiguous truth. The OS doesn't lie about it. A badge that shows but reports `IL=Medium` is a bug — open a ticket.

## What changes when the badge is visible
  • Settings → Database → external-engine tiles let you tick **Use as primary database** without the admin gate firing (the registry write needed for the engine flip will succeed).
  • Settings → Application → Reset Application Settings can fire its registry wipe without a UAC re-prompt.
  • CA Sync Service install / uninstall (Settings → Database → external engine) can write to the SCM.
  • Scheduled tasks register against the local Task Scheduler.

Reverting to SQLite never requires the badge — that path is the recovery escape hatch and bypasses elevation entirely.
""",

        "Health Probes" => """
# Health Probes (CEPS / CEWS / NDES)
Operations → Health View runs a per-server probe pass against every IIS-backed ADCS role, plus the NDES RA certificate. The probes are deeper than a TCP port check: they hit the actual service endpoint or read the actual certificate, so a server with port 443 reachable but the underlying ADCS service mis-configured surfaces as degraded.

## CEPS / CEWS — service.svc reachability
For Certificate Enrollment Policy Service (CEP / CEPS) and Certificate Enrollment Web Service (CES / CEWS) hosts, Lordalin probes the WCF `service.svc` endpoint at the standard IIS paths:
  • `https://<host>/<app>/service.svc/CEP/service.svc` — the deeper KBR (Key-Based Renewal) path some installs require.
  • `https://<host>/<app>/service.svc` — the canonical path most installs serve from.

Lordalin reads each server's `applicationHost.config` to discover the actual installed app paths and tries each one. A `400 Bad Request` from `service.svc` is a healthy response — WCF expects SOAP / POST, not GET, and the 400 confirms the endpoint exists and is wired. A `404` or connection reset means the service isn't actually serving on this host even though the port is open.

The result drives the **CepsServiceReachable** and **CewsServiceReachable** fields on the Health View grid. ✅ green = endpoint responding; ⚠ yellow = port reachable but `service.svc` not responding; ✘ red = unreachable.

## NDES — RA certificate
For NDES hosts, Lordalin reads the LocalMachine\My certificate store over remote registry and looks for a certificate with the **Certificate Request Agent EKU** (`1.3.6.1.4.1.311.20.2.1`). The picker prefers the newest currently-valid cert (`NotBefore ≤ now ≤ NotAfter`, latest `NotAfter`); if none are currently valid, it falls back to the cert with the latest `NotAfter` overall.

Earlier versions of this check also accepted certs with the Encrypting File System EKU (`1.3.6.1.4.1.311.10.3.4`) because some CEP Encryption certs carry it. That produced false "expired N days ago" alerts on hosts that had no expired RA cert but did carry an old EFS cert in the same store. The current matcher is restricted to Certificate Request Agent only — see the Health View → NDES Server section for the NotBefore / earliest-expiry display.

The verbose log records every selection: `GetNdesRaCertEarliestExpiry [<host>]: N CertRequestAgent cert(s); selected NotBefore=… NotAfter=… (active=True/False)`. If a renewal looks wrong, that log line names the count of matching certs and which one was picked.
""",

        "Server Role Detection" => """
# Server Role Detection
The Detect Roles button on Settings → App Settings → PKI Servers probes each registered server and assigns the correct role: Root CA, Issuing CA, Policy CA, Enterprise Root CA, OCSP, NDES, CDP, CEWS, CEPS, CAWE, MGMT, DB, HV. The probe layers three independent signals, falling through to the next when the previous one isn't authoritative.

## Detection cascade
  1. **PowerShell Get-WindowsFeature** (authoritative). Lordalin runs `Invoke-Command -ComputerName <host> -ScriptBlock { Get-WindowsFeature -Name ADCS-* … }` and reads the resulting feature names. Any role inferred from this list replaces the stored role outright.
  2. **Remote Registry — ServerLevels key** (authoritative). When WinRM is unavailable, Lordalin falls back to reading `HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Server\ServerLevels` over remote registry — same backing store as Get-WindowsFeature.
  3. **Remote Registry — service / config keys** (heuristic). When neither WinRM nor ServerLevels is readable, role inference comes from the presence of service-specific keys (`SYSTEM\CurrentControlSet\Services\CertSvc`, `SOFTWARE\Microsoft\Cryptography\MSCEP`, `SOFTWARE\Microsoft\CES`, `SOFTWARE\Microsoft\Cryptography\PolicyServers`, etc.).

## IIS introspection — replaces the blanket CDP fallback
When Web-Server is installed but no ADCS-Enroll-Web-* feature flag is set, Lordalin calls `IisService.GetInfo(host)` and walks the actual application pools + virtual app paths before defaulting to CDP:
  • App pool named `SCEP` or app path containing `/mscep` → **NDES**.
  • App pool `ADCS-Web-Svc` or path / pool containing `_CES_` → **CEWS**.
  • App pool `ADCS-Web-Pol` or path containing `ADPolicyProvider_CEP` / `_CEP_` → **CEPS**.
  • App at exact path `/CertSrv` (not the `/CertSrv/mscep` child) → **CAWE**.
  • No ADCS-shaped IIS apps → **CDP** (the generic IIS / web-host fallback).

Multi-role hosts get every match in priority order. The single-role auto-assignment picks the first match (NDES wins over CEWS wins over CEPS wins over CAWE wins over CDP).

## MGMT guard on Server Core
Server Core hosts have no Server Manager GUI / MMC consoles / Windows Admin Center frontend — RSAT tooling on Core is for headless PowerShell automation, not interactive jump-box administration. Lordalin reads `HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\InstallationType`: when the value is `Server Core`, the RSAT-* feature presence does **not** add MGMT to the role list. This avoids the false "MGMT" tag on Server Core hosts whose actual purpose is something else entirely (typically DB).

## DB auto-detect
Lordalin probes for installed database engines and adds **DB** to the role list when any of the following are found:
  • `HKLM\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL` → SQL Server.
  • `HKLM\SOFTWARE\MySQL AB\` or `HKLM\SOFTWARE\MariaDB\` → MySQL / MariaDB.
  • `HKLM\SOFTWARE\PostgreSQL\Installations\` → PostgreSQL.

WOW6432Node variants are also checked. The detected engine name is logged in the verbose log (`DB engine detected = <engine>`) for diagnostic purposes but the role tag itself is just `DB`. The auto-detected DB role is sticky — like HV, subsequent authoritative re-scans will never silently strip a DB tag, so a database host that's later re-classified isn't silently removed from the inventory.

## Verifying what the probe saw
Open the verbose log (Settings → Logs) after pressing Detect Roles. Per-host lines reveal which detection layer succeeded:
  • `DetectAllRolesViaPowerShell [<host>]: DB engine detected = SQL Server (serverCore=True)` — DB host on Server Core.
  • `DetectAdcsRolesFromIis [<host>]: appPools=N apps=M roles=[NDES,CEWS]` — IIS-introspection succeeded.
  • Empty / missing line → the probe couldn't reach the host (firewall, DNS, credentials) — see Troubleshooting → Remote Registry / WinRM.
""",

        "Post-Quantum Roadmap Document" => """
# Post-Quantum Roadmap Document
Documentation → PKI Guides → Post-Quantum Roadmap generates a deployable migration plan for moving the local PKI to NIST-standardised post-quantum cryptography. The document is built on-the-fly from the current Lordalin inventory + assessment data so it reflects the live environment at the moment of generation.

## Sections
  • **Section 1 — Current Cryptographic Inventory.** Per-template algorithm profile: key size, hash algorithm, EKUs, and an **Active Certs** column (live `certutil -view -restrict Disposition=20` query per CA when a CA scan has been run).
  • **Section 2 — Quantum Risk Assessment.** Algorithm-by-algorithm Shor's-algorithm exposure table with recommended replacements (ML-KEM, ML-DSA, SLH-DSA).
  • **Section 3 — NIST Post-Quantum Standards (2024).** FIPS 203 / 204 / 205 reference with citation URLs.
  • **Section 4 — Migration Roadmap.** Four-phase plan (Inventory & Assessment → Pilot → Production Migration → Decommission Classical Algorithms) with per-phase task checklists.
  • **Section 5 — Environment-Specific Recommendations.** Highlights long-validity templates (> 1 year) and templates with sub-2048 key sizes; prioritises them for PQ migration planning.
  • **Section 5.5 — Manual-Issuance Templates (AD-Flag Driven).** Lists every published template whose AD attributes mark it as requiring manual issuance:
    – `msPKI-Enrollment-Flag` bit `0x02` (CT_FLAG_PEND_ALL_REQUESTS — manager approval), or
    – `msPKI-RA-Signature > 0` (RA / enrollment-agent counter-signature required).
    Each row names the trigger (Manager approval / RA sigs / both), Validity, Key Size, and Active Cert count. Certificates issued from these templates **cannot auto-renew** during a PQ migration — every renewal is operator-touched. Prioritise them in cryptographic-agility planning.
  • **Section 6 — Certificates Requiring Manual Renewal (Expiry Notification Templates).** Operator-curated list from Operations → EoL Certs. Complementary to Section 5.5: Section 5.5 is the authoritative AD-defined manual-issuance scope; Section 6 is what the operator is actively tracking for expiry notifications.

## Regenerating the document
Documentation → PKI Guides → Post-Quantum Roadmap → **Generate** (or right-click → Generate). Each generation reads the current inventory, so re-running after a template change updates the document. EN + FR builds both available; pick the active language via Settings → Application.
""",

        _ => $"# {topic}\n\nNo help content available for this topic."
    };
}
