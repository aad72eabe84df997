/*
 * Cleans up screen-capture guard settings and rules so that only well-formed, unambiguous rule
 * sets turn on process detection. Normalize builds a new settings object from the current one and
 * leaves the original untouched. It clamps numeric values into range, normalizes each rule through
 * NormalizeRule and NormalizeProcessName, and checks the raw rules with IsValidRawRule and
 * IsAsciiIdentifier. Any failed check switches process detection off, and a failed rule check also
 * empties the rule list. The remaining records carry detection and secure-storage probe results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarnoNor.Core.Models;

public sealed class ScreenCaptureGuardSettings
{
    public bool Enabled { get; init; }
    public bool WindowCaptureProtectionEnabled { get; init; }
    public bool ProcessDetectionEnabled { get; init; }
    public int ScanIntervalSeconds { get; init; } = 3;
    public int ConsecutiveHitsRequired { get; init; } = 2;
    public int RulesVersion { get; init; } = 1;
    public IReadOnlyList<ScreenCaptureRule> Rules { get; init; } = Array.Empty<ScreenCaptureRule>();
    /// <summary>
    /// A single shared instance with every default value, so Enabled is false. Its init-only
    /// properties cannot be changed after construction.
    /// </summary>
    public static ScreenCaptureGuardSettings Disabled { get; } = new();

    public ScreenCaptureGuardSettings Normalize()
    {
        IReadOnlyList<ScreenCaptureRule> rawRules = Rules;
        // Null rules and rules left without an id, display name or process name are dropped. Rules
        // whose lowercased ids match are merged, keeping the first.
        var normalizedRules = (rawRules ?? Array.Empty<ScreenCaptureRule>())
            .Select(NormalizeRule)
            .Where(rule => rule is not null)
            .Cast<ScreenCaptureRule>()
            .GroupBy(rule => rule.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        var processNames = normalizedRules.SelectMany(rule => rule.ProcessNames).ToArray();

        // A rule set is valid only when it is non-empty, every raw rule passes the strict check,
        // no rule was dropped or merged, and no process name appears in two rules. For example,
        // ids "Obs" and "obs" merge into one rule, the count drops from 2 to 1, and so detection
        // turns off and Rules becomes empty.
        bool processRulesAreValid = rawRules is { Count: > 0 }
            && rawRules.All(IsValidRawRule)
            && normalizedRules.Length == rawRules.Count
            && processNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() == processNames.Length;
        // These checks use the raw values while the output stores the clamped ones. A
        // ScanIntervalSeconds of 1 is stored as 2, but process detection is still disabled.
        bool intervalIsValid = ScanIntervalSeconds is >= 2 and <= 10;
        bool hitsAreValid = ConsecutiveHitsRequired is >= 1 and <= 3;
        bool versionIsValid = RulesVersion >= 1;
        bool processSettingsAreValid = intervalIsValid
            && hitsAreValid
            && versionIsValid
            && processRulesAreValid;

        return new ScreenCaptureGuardSettings
        {
            Enabled = Enabled,
            WindowCaptureProtectionEnabled = Enabled && WindowCaptureProtectionEnabled,
            ProcessDetectionEnabled = Enabled && ProcessDetectionEnabled && processSettingsAreValid,
            ScanIntervalSeconds = Math.Clamp(ScanIntervalSeconds, 2, 10),
            ConsecutiveHitsRequired = Math.Clamp(ConsecutiveHitsRequired, 1, 3),
            RulesVersion = Math.Max(1, RulesVersion),
            Rules = processRulesAreValid ? normalizedRules : Array.Empty<ScreenCaptureRule>()
        };
    }

    /// <summary>
    /// Trims the name, strips one trailing ".exe" in any case, trims again and lowercases. For
    /// example, " OBS64.EXE " gives "obs64", "a.exe.exe" gives "a.exe", and null gives "".
    /// </summary>
    public static string NormalizeProcessName(string? processName)
    {
        var value = processName?.Trim() ?? string.Empty;
        if (value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            value = value[..^4].TrimEnd();
        }

        return value.ToLowerInvariant();
    }

    private static ScreenCaptureRule? NormalizeRule(ScreenCaptureRule? rule)
    {
        if (rule is null)
        {
            return null;
        }

        // The id is lowercased here so that grouping and the stored id agree.
        var id = (rule.Id?.Trim() ?? string.Empty).ToLowerInvariant();
        var displayName = rule.DisplayName?.Trim() ?? string.Empty;
        var processNames = (rule.ProcessNames ?? Array.Empty<string>())
            .Select(NormalizeProcessName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(displayName) || processNames.Length == 0)
        {
            return null;
        }

        return new ScreenCaptureRule
        {
            Id = id,
            DisplayName = displayName,
            ProcessNames = processNames
        };
    }

    /// <summary>
    /// This check is stricter than NormalizeRule. The trimmed id must be an ASCII identifier of at
    /// most 64 characters with no dots, and the display name must be 1 to 100 characters. The
    /// process names must not be blank, and after normalization none of them may repeat. This means
    /// "obs.exe" and "OBS" in one rule fail.
    /// </summary>
    private static bool IsValidRawRule(ScreenCaptureRule? rule)
    {
        if (rule is null)
        {
            return false;
        }

        string id = rule.Id?.Trim() ?? string.Empty;
        string displayName = rule.DisplayName?.Trim() ?? string.Empty;
        IReadOnlyList<string>? processNames = rule.ProcessNames;
        if (!IsAsciiIdentifier(id, 64, allowDot: false)
            || string.IsNullOrEmpty(displayName)
            || displayName.Length > 100
            || processNames is null
            || processNames.Count == 0)
        {
            return false;
        }

        var normalizedNames = processNames.Select(NormalizeProcessName).ToArray();
        return normalizedNames.All(name => IsAsciiIdentifier(name, 128, allowDot: true))
            && normalizedNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() == normalizedNames.Length;
    }

    private static bool IsAsciiIdentifier(string value, int maximumLength, bool allowDot)
    {
        // The first character must be an ASCII letter or digit. Later characters may also be '_'
        // or '-', and '.' only when allowDot is set, so "-x" fails and "x-1" passes.
        if (string.IsNullOrEmpty(value) || value.Length > maximumLength || !IsAsciiLetterOrDigit(value[0]))
        {
            return false;
        }

        for (int index = 1; index < value.Length; index++)
        {
            char character = value[index];
            if (!IsAsciiLetterOrDigit(character)
                && character is not ('_' or '-')
                && (!allowDot || character != '.'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// This accepts ASCII only, so letters from other alphabets are rejected.
    /// </summary>
    private static bool IsAsciiLetterOrDigit(char character) =>
        (character >= 'A' && character <= 'Z')
        || (character >= 'a' && character <= 'z')
        || (character >= '0' && character <= '9');
}

public sealed record DetectedRecorder(
    string RuleId,
    string DisplayName);

public sealed record SecureStorageProbeResult(
    SecureStorageAvailability Availability,
    int? ErrorCode = null)
{
    /// <summary>
    /// True only for the Available state. ErrorCode is optional and stays null unless it was given.
    /// </summary>
    public bool IsAvailable => Availability == SecureStorageAvailability.Available;
}

public sealed class ScreenCaptureRule
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public IReadOnlyList<string> ProcessNames { get; init; } = Array.Empty<string>();
}
