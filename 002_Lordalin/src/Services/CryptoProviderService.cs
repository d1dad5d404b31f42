using System;
using System.Collections.Generic;
using System.Linq;
using Lordalin.Helpers;
using Lordalin.Services;

namespace Lordalin.Services;

/// <summary>
/// Enumerate CSP / KSP / KSP-HSM cryptographic providers available to the
/// Windows CA on the targeted server. Local enumeration asks certutil; remote
/// targets currently get the built-in list only.
/// </summary>
public static class CryptoProviderService
{
    /// <summary>
    /// Well-known names always offered, so the dropdown still has a useful
    /// selection when certutil isn't able to enumerate providers.
    /// </summary>
    public const string DefaultProviderName = "Microsoft Software Key Storage Provider";
    private static readonly string[] _builtIn = new[]
    {
        DefaultProviderName,
        "Microsoft Enhanced Cryptographic Provider v1.0",
        "Microsoft Enhanced RSA and AES Cryptographic Provider",
        "Microsoft Strong Cryptographic Provider",
        "Microsoft Platform Crypto Provider",
        "Microsoft Smart Card Key Storage Provider",
    };

    /// <summary>
    /// Hint keywords used to tag a KSP as an HSM (heuristic; certutil -csplist
    /// doesn't carry a "this is an HSM" flag — vendor name in the [Provider Name]
    /// is the only signal).
    /// </summary>
    private static readonly string[] _hsmHints = new[]
    {
        "nCipher", "nShield", "Thales", "Luna", "SafeNet",
        "Utimaco", "Yubico", "YubiKey", "Entrust", "Atalla",
        "AWS CloudHSM", "Platform Crypto Provider",
    };

    /// <summary>One row.</summary>
    public sealed record Provider(string Name, bool IsKsp, bool IsHsm);

    /// <summary>
    /// Local enumeration: the built-in list merged with the output of certutil -csplist.
    /// </summary>
    public static List<Provider> EnumerateLocal()
    {
        // The built-in names go in first, so when certutil lists one of them the duplicate check
        // in the merge keeps the seeded entry and its flags.
        var list = new List<Provider>();
        Seed(list);

        try
        {
            // A non-zero exit or null output leaves only the built-in list; the call waits at most
            // 10000 ms.
            var (code, lines) = ProcessHelper.RunProcess("certutil", new[] { "-csplist" }, 10000);
            if (code == 0 && lines != null)
                MergeFromCertutil(list, lines);
        }
        catch (Exception ex)
        {
            // A failed certutil run is logged and swallowed, so the caller always gets at least
            // the built-in providers.
            AppLogger.Verbose($"CryptoProviderService.EnumerateLocal: certutil failed: {ex.GetType().Name}: {ex.Message}");
        }

        return Sort(list);
    }

    /// <summary>
    /// Remote enumeration. Falls back to local enumeration when the target is
    /// this machine (or blank, which the UI uses as a shortcut for "this machine");
    /// otherwise returns the built-in list.
    /// </summary>
    public static List<Provider> EnumerateRemote(string server)
    {
        // A blank name or this machine's name, compared without case, takes the local path that
        // asks certutil.
        if (string.IsNullOrWhiteSpace(server)
            || string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return EnumerateLocal();

        // Any other server gets the built-in list only; nothing is queried on that host.
        var list = new List<Provider>();
        Seed(list);
        try
        {
            AppLogger.Verbose($"CryptoProviderService.EnumerateRemote({server}): remote enumeration not yet wired; returning local list.");
        }
        catch (Exception ex)
        {
            AppLogger.Verbose($"CryptoProviderService.EnumerateRemote({server}) failed: {ex.GetType().Name}: {ex.Message}");
        }

        return Sort(list);
    }

    private static void Seed(List<Provider> list)
    {
        foreach (var name in _builtIn)
        {
            bool isHsm = LooksHsm(name);
            // The KSP flag comes only from the name: "Key Storage Provider" in any case, or "KSP"
            // in upper case exactly.
            bool isKsp = name.Contains("Key Storage Provider", StringComparison.OrdinalIgnoreCase)
                         || name.Contains("KSP", StringComparison.Ordinal);
            list.Add(new Provider(name, isKsp, isHsm));
        }
    }

    /// <summary>
    /// Picks the "Provider Name:" lines out of certutil output and adds names
    /// not already in the list.
    /// </summary>
    private static void MergeFromCertutil(List<Provider> list, IReadOnlyList<string> lines)
    {
        foreach (var raw in lines)
        {
            var line = (raw ?? "").Trim();
            // Only lines that begin with "Provider Name:" (any case, after trimming) add a name;
            // every other certutil line is skipped.
            if (line.Length == 0 || !line.StartsWith("Provider Name:", StringComparison.OrdinalIgnoreCase))
                continue;

            string name = line.Substring("Provider Name:".Length).Trim();
            if (string.IsNullOrEmpty(name))
                continue;
            // Names already present, compared without case, are skipped, so the list never holds
            // two rows for one provider.
            if (list.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
                continue;

            bool isHsm = LooksHsm(name);
            bool isKsp = name.Contains("Key Storage Provider", StringComparison.OrdinalIgnoreCase)
                         || name.Contains("KSP", StringComparison.Ordinal);
            list.Add(new Provider(name, isKsp, isHsm));
        }
    }

    /// <summary>
    /// This is a substring match, so any name that contains a hint counts; "Microsoft Platform
    /// Crypto Provider" is tagged as an HSM.
    /// </summary>
    public static bool LooksHsm(string providerName)
    {
        if (string.IsNullOrEmpty(providerName))
            return false;
        foreach (var hint in _hsmHints)
            if (providerName.Contains(hint, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// HSM rows come first, then KSP rows, and each group is sorted by name without case.
    /// </summary>
    private static List<Provider> Sort(List<Provider> list)
        => list.OrderByDescending(p => p.IsHsm)
               .ThenByDescending(p => p.IsKsp)
               .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
               .ToList();
}
