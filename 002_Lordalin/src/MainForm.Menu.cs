/*
 * Builds the text of PowerShell scripts for a Windows certificate authority host and returns it as
 * C# strings; nothing here runs them. The backup script makes a timestamped folder under its
 * backup path, runs a certutil database backup, copies CAPolicy.inf and CertEnroll, and exports
 * the CertSvc registry key. It then exports templates for a 'Sub' CA, or the security policy and
 * event logs for a 'Root' CA. It prunes old backup folders only if no step set its error flag. The
 * two alert generators place their To and Cc arguments into the script text unchanged, so callers
 * must pass valid PowerShell array expressions.
 */
namespace Lordalin;

public partial class MainForm
{
    // ------------------------------------------------------------------ Script generators

    private static string ScriptBackupCa() =>
        """
        #Requires -Version 5.1
        #Requires -RunAsAdministrator
        [CmdletBinding(SupportsShouldProcess)]
        param (
            [ValidateSet('Root', 'Sub')]
            [string]$CAType = 'Sub',
            [ValidateNotNullOrEmpty()]
            [string]$BackupPath = 'E:\PKI\Backup',
            [ValidateRange(1, 99)]
            [int]$BackupRetention = 3,
            [string[]]$LogsToExport = @('Application', 'System', 'Security'),
            [bool]$AddEventLog = $true
        )
        Set-StrictMode -Version Latest
        $ErrorActionPreference = 'Stop'
        $Script:EventSource    = 'Backup-CA'
        $Script:EventLogName   = 'Application'
        $Script:BackupFolder   = Get-Date -Format 'yyyyMMdd_HHmmss'
        $Script:FullBackupPath = Join-Path -Path $BackupPath -ChildPath $Script:BackupFolder
        $Script:HasErrors      = $false
        $CAPolicySource        = Join-Path $env:SystemDrive '\Windows\CAPolicy.inf'
        $CertEnrollSource      = Join-Path $env:SystemDrive '\Windows\System32\certsrv\certenroll'
        $RegKeyPath            = 'HKLM\System\CurrentControlSet\Services\CertSvc\Configuration'
        function Write-Log {
            param ([Parameter(Mandatory)][string]$Message,
                   [ValidateSet('Information','Warning','Error')][string]$Severity = 'Information',
                   [int]$EventId = 0)
            $ts = Get-Date -Format 'yyyy-MM-dd HH:mm:ss'
            Write-Host "[$ts][$Severity] $Message"
            if ($AddEventLog) {
                try { Write-EventLog -LogName $Script:EventLogName -Source $Script:EventSource -EntryType $Severity -EventId $EventId -Message $Message }
                catch {}
            }
        }
        function Initialize-EventLogSource {
            if (-not $AddEventLog) { return }
            if (-not [System.Diagnostics.EventLog]::SourceExists($Script:EventSource)) {
                try { New-EventLog -LogName $Script:EventLogName -Source $Script:EventSource; Write-Log 'Event log source created.' -EventId 0 } catch {}
            } else { Write-Log 'Launching Backup-CA.' -EventId 1 }
        }
        function New-BackupDirectory {
            Write-Log "Creating backup directory: $Script:FullBackupPath" -EventId 2
            try { $null = New-Item -Path $BackupPath -Name $Script:BackupFolder -ItemType Directory -ErrorAction Stop
                  Write-Log "Backup directory created." -EventId 2 }
            catch { Write-Log "FATAL: Failed to create backup directory. Error: $_" -Severity Error -EventId 2; exit 1 }
        }
        function Backup-CADatabase {
            Write-Log 'Starting CA database backup.' -EventId 3
            $out = & certutil -backupdb $Script:FullBackupPath 2>&1
            if ($LASTEXITCODE -ne 0 -or ($out -join '') -match 'FAILED|Error') {
                $Script:HasErrors = $true; Write-Log "CA database backup FAILED.`n$($out -join "`n")" -Severity Error -EventId 3
            } else { Write-Log "CA database backup completed.`n$($out -join "`n")" -EventId 3 }
        }
        function Backup-CAPolicyFile {
            if (-not (Test-Path $CAPolicySource)) { Write-Log 'CAPolicy.inf not found — skipping.' -EventId 4; return }
            try { Copy-Item $CAPolicySource (Join-Path $Script:FullBackupPath 'CAPolicy.inf') -ErrorAction Stop; Write-Log 'CAPolicy.inf backed up.' -EventId 4 }
            catch { $Script:HasErrors = $true; Write-Log "Failed to copy CAPolicy.inf: $_" -Severity Error -EventId 4 }
        }
        function Backup-CertEnroll {
            if (-not (Test-Path $CertEnrollSource)) { $Script:HasErrors = $true; Write-Log "CertEnroll dir not found." -Severity Error -EventId 5; return }
            try { Copy-Item "$CertEnrollSource\*" "$Script:FullBackupPath\" -Recurse -Force -ErrorAction Stop; Write-Log 'CertEnroll contents backed up.' -EventId 5 }
            catch { $Script:HasErrors = $true; Write-Log "Failed to copy CertEnroll: $_" -Severity Error -EventId 5 }
        }
        function Backup-Registry {
            $dest = Join-Path $Script:FullBackupPath "CertSvc_$(hostname).reg"
            $out  = & reg export $RegKeyPath $dest /y 2>&1
            if ($LASTEXITCODE -ne 0) { $Script:HasErrors = $true; Write-Log "Registry export FAILED." -Severity Error -EventId 6 }
            else { Write-Log "Registry exported to '$dest'." -EventId 6 }
        }
        function Backup-PublishedTemplates {
            $dest = Join-Path $Script:FullBackupPath "PublishedTemplates_$(hostname).txt"
            $out  = & certutil -catemplates 2>&1
            if ($LASTEXITCODE -ne 0) { $Script:HasErrors = $true; Write-Log "Templates export FAILED." -Severity Error -EventId 7 }
            else { $out -join "`n" | Out-File $dest -Encoding UTF8; Write-Log "Published templates exported." -EventId 7 }
        }
        function Backup-EventLogs {
            foreach ($log in $LogsToExport) {
                $dest = Join-Path $Script:FullBackupPath "$log.csv"
                try { Get-WinEvent -LogName $log -ErrorAction Stop | Select-Object TimeCreated,Id,LevelDisplayName,ProviderName,Message | Export-Csv $dest -NoTypeInformation -Encoding UTF8; Write-Log "Event log '$log' exported." -EventId 8 }
                catch { $Script:HasErrors = $true; Write-Log "Failed to export '$log': $_" -Severity Error -EventId 8 }
            }
        }
        function Backup-LocalSecurityPolicy {
            $dest = Join-Path $Script:FullBackupPath "$(hostname)_SecurityPolicy.inf"
            $out  = & secedit /export /cfg $dest 2>&1
            if ($LASTEXITCODE -ne 0 -or ($out -join '') -notmatch 'successfully') { $Script:HasErrors = $true; Write-Log "Security policy export FAILED." -Severity Error -EventId 9 }
            else { Write-Log "Security policy exported." -EventId 9 }
        }
        function Remove-OldBackups {
            Write-Log "Checking backup retention (keep $BackupRetention most recent)."
            try {
                $all = Get-ChildItem $BackupPath -Directory -ErrorAction Stop | Sort-Object LastWriteTime -Descending
                $all | Select-Object -Skip $BackupRetention | ForEach-Object {
                    try { Remove-Item $_.FullName -Recurse -Force -ErrorAction Stop; Write-Log "Deleted old backup: '$($_.FullName)'." -EventId 16 }
                    catch { Write-Log "Failed to delete '$($_.FullName)': $_" -Severity Warning -EventId 16 }
                }
            } catch { Write-Log "Failed to enumerate backup dir: $_" -Severity Warning }
        }
        Initialize-EventLogSource
        Write-Log "Starting CA backup — CAType=$CAType, Target=$Script:FullBackupPath" -EventId 1
        New-BackupDirectory; Backup-CADatabase; Backup-CAPolicyFile; Backup-CertEnroll; Backup-Registry
        if ($CAType -eq 'Sub') { Backup-PublishedTemplates }
        if ($CAType -eq 'Root') { Backup-LocalSecurityPolicy; Backup-EventLogs }
        if (-not $Script:HasErrors) { Remove-OldBackups }
        if ($Script:HasErrors) { Write-Log 'Script completed WITH ERRORS.' -Severity Error -EventId 100; exit 1 }
        else { Write-Log "Script completed successfully. Backup: $Script:FullBackupPath" -EventId 100; exit 0 }
        """;

    /// <summary>
    /// Replaces every ##TO## with toArray, so all three windows (CRITICAL, WARNING and NOTICE)
    /// share one recipient list, and ##CC## becomes the default of $Cc. For each window, the script
    /// queries certutil once per entry in Templates. Entries have the form 'ID/Name', so
    /// 'WebServer/Web Server' queries ID WebServer and uses temp_Web_Server.csv. A window with no
    /// rows sends no mail unless -TestMode is set. Recipients are chosen in this order:
    /// TestRecipient, then OverrideRecipient, then the list from toArray. If Templates is left
    /// empty, every window is suppressed. The script exits 1 if any query or send fails.
    /// </summary>
    private static string ScriptCertExpiryAlert(string toArray, string ccArray) =>
        """
        #Requires -Version 5.1
        [CmdletBinding()]
        param (
            [string]$ScriptPath = 'E:\PKI\Scripts\Temp',
            [string[]]$Templates = @(),
            [string]$From       = 'pki@domain.com',
            [string]$SmtpServer = 'mail.domain.com',
            [int]$SmtpPort      = 25,
            [string[]]$Cc       = ##CC##,
            [bool]$AddEventLog  = $true,
            [switch]$TestMode,
            [string]$TestRecipient     = '',
            [string]$OverrideRecipient = ''
        )
        if ($TestMode -and [string]::IsNullOrWhiteSpace($TestRecipient)) { throw '-TestRecipient is required with -TestMode.' }
        $ErrorActionPreference = 'Stop'
        $thresholds = @(
            @{ Days = 7;  FromDays = 0;  Label = 'CRITICAL'; Color = 'red';    Recipients = ##TO## },
            @{ Days = 15; FromDays = 7;  Label = 'WARNING';  Color = 'orange'; Recipients = ##TO## },
            @{ Days = 30; FromDays = 15; Label = 'NOTICE';   Color = $null;    Recipients = ##TO## }
        )
        $script:EventSource = 'SendMail-CertExpiry'
        $script:HasErrors   = $false
        function Write-Log {
            param([Parameter(Mandatory)][string]$Message,
                  [ValidateSet('Information','Warning','Error')][string]$Severity = 'Information',
                  [int]$EventId = 0)
            Write-Output "[$(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')][$Severity] $Message"
            if ($AddEventLog) { try { Write-EventLog -LogName Application -Source $script:EventSource -EntryType $Severity -EventId $EventId -Message $Message } catch {} }
        }
        if ($AddEventLog) { try { if (-not [System.Diagnostics.EventLog]::SourceExists($script:EventSource)) { New-EventLog -LogName Application -Source $script:EventSource } } catch {} }
        if (-not (Test-Path $ScriptPath)) { New-Item -ItemType Directory -Path $ScriptPath -Force | Out-Null }
        $raw    = Get-ItemPropertyValue -Path 'HKLM:\SYSTEM\CurrentControlSet\Services\CertSvc\Configuration\' -Name 'Active'
        $caName = [string](@($raw) | Where-Object { $_ -ne '' } | Select-Object -First 1)
        if ([string]::IsNullOrWhiteSpace($caName)) { throw 'Cannot read CA name from registry.' }
        Write-Log "CA name: $caName"
        if ($TestMode) { Write-Log "TESTMODE -- all thresholds will send to: $TestRecipient" }
        else { Write-Log "Script started. Processing $($thresholds.Count) threshold(s)." }
        $now = Get-Date; $emailsSent = 0; $emailsSkipped = 0
        foreach ($threshold in $thresholds) {
            $days = $threshold.Days; $fromDays = $threshold.FromDays; $label = $threshold.Label
            $color = $threshold.Color; $recips = $threshold.Recipients
            $fromDate = $now.AddDays($fromDays); $toDate = $now.AddDays($days)
            $fromStr  = $fromDate.ToString('M/d/yyyy h:mm tt'); $toStr = $toDate.ToString('M/d/yyyy h:mm tt')
            Write-Log "[$label] Checking days $($fromDays+1)-$days."
            $templateResults = [ordered]@{}; $hasResults = $false
            foreach ($template in $Templates) {
                $parts = $template.Split('/', 2)
                $templateID   = $parts[0].Trim()
                $templateName = if ($parts.Count -gt 1) { $parts[1].Trim() } else { $templateID }
                $tempCsv = Join-Path $ScriptPath ("temp_" + ($templateName -replace '[^A-Za-z0-9_]','_') + ".csv")
                $rows = $null
                try {
                    if (Test-Path $tempCsv) { Remove-Item $tempCsv -Force }
                    $restrict = "Disposition=20,CertificateTemplate=$templateID,NotAfter>=$fromStr,NotAfter<=$toStr"
                    & certutil -view -restrict $restrict -out 'RequestID,DistinguishedName,RequesterName,SerialNumber,NotBefore,NotAfter' csv | Set-Content $tempCsv -Encoding UTF8
                    if (Test-Path $tempCsv) {
                        $rawRows = @(Import-Csv $tempCsv | Where-Object { -not [string]::IsNullOrWhiteSpace($_.'Issued Request ID') -and $_.'Issued Request ID' -notmatch 'CertUtil' })
                        Write-Log "  [$label] Template '$templateName': $($rawRows.Count) result(s)."
                        if ($rawRows.Count -gt 0) {
                            $rows = @($rawRows | ForEach-Object { [PSCustomObject]@{ RequestID=$_.'Issued Request ID'; DN=$_.'Issued Distinguished Name'; Requester=$_.'Requester Name'; Serial=$_.'Serial Number'; NotBefore=$_.'Certificate Effective Date'; NotAfter=$_.'Certificate Expiration Date'; CA=$caName } })
                            $hasResults = $true
                        }
                    }
                } catch { Write-Log "  [$label] Query failed for '$templateName': $_" -Severity Error -EventId 3; $script:HasErrors = $true
                } finally { if (Test-Path $tempCsv) { Remove-Item $tempCsv -Force -ErrorAction SilentlyContinue } }
                $templateResults[$templateName] = $rows
            }
            if (-not $hasResults) {
                if ($TestMode) { Write-Log "[$label] No results -- sending anyway (TestMode)." }
                else { Write-Log "[$label] No expiring certificates found. Email suppressed."; $emailsSkipped++; continue }
            }
            $effectiveRecips = if ($TestMode) { @($TestRecipient) } elseif (-not [string]::IsNullOrWhiteSpace($OverrideRecipient)) { @($OverrideRecipient) } else { $recips }
            $subjectPrefix = if ($TestMode) { '[TEST] ' } else { '' }
            $subject = "${subjectPrefix}[$label] Certificates expiring within $days days on $caName"
            $templatesWithData = @($templateResults.Keys | Where-Object { $null -ne $templateResults[$_] -and $templateResults[$_].Count -gt 0 })
            $totalCerts = ($templatesWithData | ForEach-Object { $templateResults[$_].Count } | Measure-Object -Sum).Sum
            $headingStyle = if ($color) { "color:$color;" } else { 'color:#003366;' }
            $windowDesc = if ($fromDays -eq 0) { "within <strong>$days days</strong>" } else { "between <strong>$($fromDays+1)</strong> and <strong>$days days</strong>" }
            $sections = foreach ($tName in $templateResults.Keys) {
                $tRows = $templateResults[$tName]
                if ($null -eq $tRows -or $tRows.Count -eq 0) { continue }
                $tableRows = $tRows | ForEach-Object { "<tr><td>$($_.RequestID)</td><td>$($_.DN)</td><td>$($_.Requester)</td><td>$($_.Serial)</td><td>$($_.NotBefore)</td><td style='font-weight:bold;'>$($_.NotAfter)</td><td>$($_.CA)</td></tr>" }
                @"
        <h4 style="margin-top:20px;">$tName</h4>
        <table border="1" cellpadding="5" cellspacing="0" style="border-collapse:collapse;width:100%;font-size:13px;">
          <thead style="background:#003366;color:#ffffff;"><tr><th>Request ID</th><th>Distinguished Name</th><th>Requester</th><th>Serial Number</th><th>Effective Date</th><th>Expiry Date</th><th>CA</th></tr></thead>
          <tbody>$($tableRows -join "`n")</tbody>
        </table>
        "@
            }
            $body = @"
        <html><body style="font-family:Segoe UI,Arial,sans-serif;font-size:14px;">
        <h3 style="$headingStyle">[$label] $subject</h3>
        <p>The following certificates expire $windowDesc. Total: <strong>$totalCerts certificate(s)</strong>.</p>
        $($sections -join "`n")
        <p style="color:#888;font-size:11px;">Generated: $(Get-Date -Format 'yyyy-MM-dd HH:mm:ss') | CA: $caName | Server: $($env:COMPUTERNAME)</p>
        </body></html>
        "@
            try {
                $mailArgs = @{ From=$From; To=$effectiveRecips; Subject=$subject; Body=$body; BodyAsHtml=$true; SmtpServer=$SmtpServer; Port=$SmtpPort; ErrorAction='Stop' }
                if ($Cc.Count -gt 0) { $mailArgs['Cc'] = $Cc }
                Send-MailMessage @mailArgs
                Write-Log "[$label] Email sent to: $($effectiveRecips -join ', ')." -EventId 4; $emailsSent++
            } catch { Write-Log "[$label] Failed to send email: $_" -Severity Error -EventId 5; $script:HasErrors = $true }
        }
        $summary = "Script complete. Emails sent: $emailsSent | Suppressed: $emailsSkipped."
        if ($script:HasErrors) { Write-Log "$summary -- completed WITH ERRORS." -Severity Warning -EventId 100; exit 1 }
        else { Write-Log $summary -EventId 100; exit 0 }
        """.Replace("##TO##", toArray).Replace("##CC##", ccArray);

    /// <summary>
    /// Concatenates toArray and ccArray as the defaults of $To and $Cc. The escapes are C# escapes,
    /// so \\ becomes one backslash in the script and \" becomes a quote. The script reports CA
    /// events 21, 22, 53 and 54 logged between the time saved in StateFile and the start of the
    /// run. With no readable state file, it looks back FallbackHours instead: a run at 10:00 with
    /// the default of 4 covers 06:00 to 10:00. StateFile is rewritten only when no events are found
    /// or the mail is sent, so after a failed send the next run covers the same window again.
    /// Reasons are cut to 397 characters plus '...'.
    /// </summary>
    private static string ScriptFailedDeniedAlert(string toArray, string ccArray) =>
        "#Requires -Version 5.1\n[CmdletBinding()]\nparam (\n" +
        "    [string]$From              = 'pki@domain.com',\n" +
        "    [string[]]$To              = " + toArray + ",\n" +
        "    [string[]]$Cc              = " + ccArray + ",\n" +
        "    [string]$SmtpServer        = 'mail.domain.com',\n" +
        "    [int]$SmtpPort             = 25,\n" +
        "    [string]$StateFile         = 'E:\\PKI\\Scripts\\FailedDenied-LastRun.txt',\n" +
        "    [int]$FallbackHours        = 4,\n" +
        "    [string]$OverrideRecipient = ''\n" +
        ")\n" +
        "$ErrorActionPreference = 'Stop'\n\n" +
        "function Write-Log {\n" +
        "    param([Parameter(Mandatory)][string]$Message, [ValidateSet('Information','Warning','Error')][string]$Severity = 'Information')\n" +
        "    Write-Output \"[$(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')][$Severity] $Message\"\n" +
        "}\n\n" +
        "$raw    = Get-ItemPropertyValue -Path 'HKLM:\\SYSTEM\\CurrentControlSet\\Services\\CertSvc\\Configuration\\' -Name 'Active'\n" +
        "$caName = [string](@($raw) | Where-Object { $_ -ne '' } | Select-Object -First 1)\n" +
        "if ([string]::IsNullOrWhiteSpace($caName)) { Write-Log 'Cannot read CA name from registry.' -Severity Error; exit 1 }\n" +
        "Write-Log \"CA name: $caName\"\n\n" +
        "$runStart = Get-Date\n" +
        "if (Test-Path $StateFile) {\n" +
        "    $rawState = (Get-Content $StateFile -Raw).Trim(); $parsed = [datetime]::MinValue\n" +
        "    if ([datetime]::TryParse($rawState, [ref]$parsed)) {\n" +
        "        $windowStart = $parsed\n" +
        "        Write-Log \"State file found. Window: $($windowStart.ToString('yyyy-MM-dd HH:mm:ss')) to $($runStart.ToString('yyyy-MM-dd HH:mm:ss'))\"\n" +
        "    } else {\n" +
        "        Write-Log \"State file unreadable. Falling back to last $FallbackHours hours.\" -Severity Warning\n" +
        "        $windowStart = $runStart.AddHours(-$FallbackHours)\n" +
        "    }\n" +
        "} else {\n" +
        "    Write-Log \"No state file (first run). Reporting window: last $FallbackHours hours.\"\n" +
        "    $windowStart = $runStart.AddHours(-$FallbackHours)\n" +
        "}\n\n" +
        "$events = @()\n" +
        "try {\n" +
        "    $events = @(Get-WinEvent -FilterHashtable @{\n" +
        "        LogName      = 'Application'\n" +
        "        ProviderName = 'Microsoft-Windows-CertificationAuthority'\n" +
        "        Id           = @(21, 22, 53, 54)\n" +
        "        StartTime    = $windowStart\n" +
        "        EndTime      = $runStart\n" +
        "    } -ErrorAction Stop)\n" +
        "} catch {\n" +
        "    if ($_.Exception.Message -match 'No events were found') {\n" +
        "        Write-Log 'No failed/denied events in window. Nothing to do.'\n" +
        "        $runStart.ToString('o') | Set-Content -Path $StateFile -Encoding UTF8\n" +
        "        exit 0\n" +
        "    }\n" +
        "    Write-Log \"Get-WinEvent failed: $($_.Exception.Message)\" -Severity Error; exit 1\n" +
        "}\n" +
        "if ($events.Count -eq 0) {\n" +
        "    Write-Log 'No failed/denied events in window. Nothing to do.'\n" +
        "    $runStart.ToString('o') | Set-Content -Path $StateFile -Encoding UTF8\n" +
        "    exit 0\n" +
        "}\nWrite-Log \"Found $($events.Count) event(s) to report.\"\n\n" +
        "# Field extraction handles both message formats:\n" +
        "#   Legacy 21/22: \"Request ID: <n>\", \"Requester: <name>\", \"Certificate Template: <name>\"\n" +
        "#   Modern 53/54: \"denied request <n> because <reason>. The request was for <requester>.\"\n" +
        "$rows = @($events | ForEach-Object {\n" +
        "    $msg = ($_.Message -replace '\\s+', ' ').Trim()\n\n" +
        "    $reqID = if ($msg -match 'Request ID[:\\s]+(\\d+)')      { $Matches[1] }\n" +
        "             elseif ($msg -match '\\brequest\\s+(\\d+)\\b')    { $Matches[1] }\n" +
        "             else                                          { 'N/A' }\n\n" +
        "    $requester = if ($msg -match 'Requester[:\\s]+([\\w\\\\@.\\-\\$]+)')        { $Matches[1] }\n" +
        "                 elseif ($msg -match 'request was for\\s+([\\w\\\\@.\\-\\$]+)') { $Matches[1] }\n" +
        "                 else                                                    { 'N/A' }\n\n" +
        "    $template = if ($msg -match 'Certificate Template[:\\s]+([^\\r\\n.]+?)(?:\\.|$)') { $Matches[1].Trim() } else { 'N/A' }\n\n" +
        "    $reason = $null\n" +
        "    if ($_.Id -in 53, 54) {\n" +
        "        $primary    = if ($msg -match 'because\\s+(.+?)(?:\\s+The request was for|\\s+Additional information|$)') { $Matches[1].Trim().TrimEnd('.') } else { '' }\n" +
        "        $additional = if ($msg -match 'Additional information[:\\s]+(.+?)(?:\\s+CN=|\\s+ldap:|$)')                 { $Matches[1].Trim().TrimEnd('.') } else { '' }\n" +
        "        $reason = (@($primary, $additional) | Where-Object { $_ } | Select-Object -Unique) -join ' | '\n" +
        "    }\n" +
        "    if (-not $reason) {\n" +
        "        $reason = ($_.Message -split \"`n\" | Where-Object { $_.Trim() -ne '' } | Select-Object -First 3) -join ' | '\n" +
        "    }\n" +
        "    if ($reason.Length -gt 400) { $reason = $reason.Substring(0, 397) + '...' }\n\n" +
        "    $type = switch ($_.Id) { 21 { 'Denied' } 53 { 'Denied' } 22 { 'Failed' } 54 { 'Failed' } default { \"ID $($_.Id)\" } }\n\n" +
        "    [PSCustomObject]@{\n" +
        "        Time      = $_.TimeCreated.ToString('yyyy-MM-dd HH:mm:ss')\n" +
        "        EventID   = $_.Id\n" +
        "        Type      = $type\n" +
        "        RequestID = $reqID\n" +
        "        Requester = $requester\n" +
        "        Template  = $template\n" +
        "        Reason    = $reason\n" +
        "    }\n" +
        "} | Sort-Object Time)\n\n" +
        "$windowStartFmt = $windowStart.ToString('yyyy-MM-dd HH:mm:ss')\n" +
        "$windowEndFmt   = $runStart.ToString('yyyy-MM-dd HH:mm:ss')\n" +
        "$subject        = \"[$caName] $($rows.Count) failed/denied certificate request(s) -- $windowStartFmt to $windowEndFmt\"\n\n" +
        "$tableRows = $rows | ForEach-Object {\n" +
        "    $typeColor = if ($_.Type -eq 'Denied') { '#b30000' } else { '#7a3900' }\n" +
        "    \"<tr><td>$($_.Time)</td><td style=\"\"color:$typeColor;font-weight:bold;\"\">$($_.Type)</td><td>$($_.EventID)</td><td>$($_.RequestID)</td><td>$($_.Requester)</td><td>$($_.Template)</td><td style=\"\"font-size:12px;color:#444;\"\">$($_.Reason)</td></tr>\"\n" +
        "}\n\n" +
        "$bodyParts = @(\n" +
        "    '<html><body style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px;\">'\n" +
        "    '<h3 style=\"color:#7a0000;\">Failed / Denied Certificate Requests -- ' + $caName + '</h3>'\n" +
        "    '<p>Reporting window: <strong>' + $windowStartFmt + '</strong> to <strong>' + $windowEndFmt + '</strong>'\n" +
        "    '&nbsp;|&nbsp; Total events: <strong>' + $rows.Count + '</strong></p>'\n" +
        "    '<table border=\"1\" cellpadding=\"5\" cellspacing=\"0\" style=\"border-collapse:collapse;width:100%;max-width:1000px;\">'\n" +
        "    '<thead style=\"background:#7a0000;color:#ffffff;\">'\n" +
        "    '<tr><th>Time</th><th>Type</th><th>Event ID</th><th>Request ID</th><th>Requester</th><th>Template</th><th>Reason</th></tr>'\n" +
        "    '</thead>'\n" +
        "    '<tbody>'\n" +
        "    ($tableRows -join \"`n\")\n" +
        "    '</tbody>'\n" +
        "    '</table>'\n" +
        "    '<p style=\"color:#666;font-size:12px;margin-top:20px;\">Generated automatically by the PKI monitoring task on ' + $env:COMPUTERNAME + '.</p>'\n" +
        "    '</body></html>'\n" +
        ")\n$body = $bodyParts -join \"`n\"\n\n" +
        "$effectiveRecips = if (-not [string]::IsNullOrWhiteSpace($OverrideRecipient)) { @($OverrideRecipient) } else { $To }\n" +
        "try {\n" +
        "    $mailArgs = @{ From=$From; To=$effectiveRecips; Subject=$subject; BodyAsHtml=$true; Body=$body; SmtpServer=$SmtpServer; Port=$SmtpPort; ErrorAction='Stop' }\n" +
        "    if ($Cc.Count -gt 0) { $mailArgs['Cc'] = $Cc }\n" +
        "    Send-MailMessage @mailArgs\n" +
        "    Write-Log \"Email sent to: $($effectiveRecips -join ', '). Reported $($rows.Count) event(s).\"\n" +
        "    $runStart.ToString('o') | Set-Content -Path $StateFile -Encoding UTF8\n" +
        "    Write-Log \"State file updated: $StateFile\"\n" +
        "} catch {\n" +
        "    Write-Log \"Failed to send email: $($_.Exception.Message)\" -Severity Error; exit 1\n" +
        "}\nexit 0";
}
