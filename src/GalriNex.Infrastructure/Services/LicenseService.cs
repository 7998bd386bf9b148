/*
 * Decides whether the application runs under an activated license or a time-limited trial. An
 * activated license is a Base64 JSON payload plus an ECDSA P-256 signature, bound to a hash of
 * local hardware. It is stored in a file encrypted with Windows DPAPI. With no readable license
 * file, a trial start date is kept in two encrypted files and in registry values, and the earliest
 * date found wins. The internal static helpers build, sign, encode and decode keys in one shared
 * format, so any change to them invalidates every key already issued.
 */
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using GalriNex.Application.Interfaces;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;

namespace GalriNex.Infrastructure.Services
{
    public class LicenseService : ILicenseService
    {
        // ── Embedded public key (ASN.1 / SubjectPublicKeyInfo DER, base64) ──────────
        // ECDSA P-256 public key.
        // The private key must remain secret and should only exist in the license generator tool.
        private const string PublicKeyBase64 =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAENx9FqbD4/Vk0bCE3jpUf2ngbdpD3dXoOG+XUURoSfzysPrfQtWwOqss1jEnC1XRPSzd4WPByA5iVrv6Eb+aTQQ==";

        /// <summary>
        /// Both the license file and the primary trial file live under the roaming application data
        /// folder.
        /// </summary>
        private static readonly string LicenseDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "galriNex");

        private static readonly string LicenseFile = Path.Combine(LicenseDir, "license.dat");

        // ── Trial tracking (redundant) ──────────────────────────────────────────
        // 1. Encrypted file in %APPDATA%\galriNex (primary)
        private static readonly string TrialFile = Path.Combine(LicenseDir, ".trial");
        // 2. Encrypted file in ProgramData (survives %APPDATA% wipe/reinstall)
        private static readonly string TrialFileBackup = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "galriNex", ".tdata");
        // 3. Registry key (survives file system resets on Windows)
        private const string RegistryTrialKey = @"SOFTWARE\galriNex";
        private const string RegistryTrialValue = "InstallDate";

        /// <summary>
        /// A trial is valid while fewer than this many whole days have passed since the earliest
        /// recorded start.
        /// </summary>
        private const int TrialDays = 30;
        private const int TrialMaxEmployees = 5;

        /// <summary>Validate the current license (or trial status).</summary>
        public LicenseValidationResult ValidateLicense()
        {
            // If a license file exists and can be decrypted, its result is returned even when it
            // fails. The trial is used only when the file is missing or unreadable.
            var info = LoadLicense();
            if (info is not null)
                return ValidateActivatedLicense(info);
            return ValidateTrialStatus();
        }

        /// <summary>Activate a license key and save it locally.</summary>
        public bool ActivateLicense(string licenseKey)
        {
            // Checks run in order: decode, signature, machine match, expiry. The key is saved only
            // when all pass, and any exception, including a failed save, becomes false.
            try
            {
                var info = DecodeLicenseKey(licenseKey);
                if (info is null) return false;

                if (!VerifySignature(info)) return false;

                var fingerprint = GetMachineFingerprint();
                // Fingerprints are compared ignoring case, because the local one is uppercase hex
                // and the key may carry either case.
                if (!string.Equals(info.MachineFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
                    return false;

                if (info.ExpiryDate.HasValue && info.ExpiryDate.Value < DateTime.UtcNow)
                    return false;

                SaveLicense(info);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Compute a stable hardware fingerprint for this machine.</summary>
        public string GetMachineFingerprint()
        {
            // CPU id, board serial and disk 0 serial are appended with no separators, each from
            // the first WMI row only. A failing or missing part is skipped silently.
            var raw = new StringBuilder();

            // CPU ID
            try
            {
                // On non-Windows systems all three blocks add nothing, so the hostname and
                // network-adapter fallback below is used.
                if (OperatingSystem.IsWindows())
                {
                    using var mos = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                    foreach (ManagementBaseObject mo in mos.Get())
                    {
                        raw.Append(mo["ProcessorId"]?.ToString());
                        break;
                    }
                }
            }
            catch { /* non-Windows or WMI unavailable */ }

            // Motherboard Serial
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var mos = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                    foreach (ManagementBaseObject mo in mos.Get())
                    {
                        raw.Append(mo["SerialNumber"]?.ToString());
                        break;
                    }
                }
            }
            catch { }

            // Primary disk serial
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var mos = new ManagementObjectSearcher(
                        "SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0");
                    foreach (ManagementBaseObject mo in mos.Get())
                    {
                        raw.Append(mo["SerialNumber"]?.ToString()?.Trim());
                        break;
                    }
                }
            }
            catch { }

            // Fallback: MAC + hostname if nothing else available
            if (raw.Length == 0)
            {
                raw.Append(Environment.MachineName);
                // The first interface that is up and not loopback is taken. Its choice depends on
                // the order the OS lists adapters, so this fallback can change when adapters
                // change.
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up &&
                                         n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                if (nic is not null)
                    raw.Append(nic.GetPhysicalAddress().ToString());
            }

            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw.ToString()));
            // SHA-256 yields 64 uppercase hex characters, and keeping 16 of them leaves 8 bytes of
            // the hash. Changing the length or the input order changes every fingerprint and
            // breaks all issued licenses.
            return Convert.ToHexString(hash)[..16]; // first 16 hex chars for readability
        }

        /// <summary>Return a redacted version of the fingerprint showing only hardware breakdown.</summary>
        public string GetHardwareBreakdown()
        {
            // A part stays "0000" when WMI is unavailable, the OS is not Windows, or no row is
            // returned.
            string cpu = "0000", mb = "0000", disk = "0000";

            // CPU: first 4 hex chars of the hash
            try
            {
                // Each component is hashed on its own and cut to 4 hex characters. The result
                // shows which part changed between machines or reboots without revealing the full
                // fingerprint input.
                if (OperatingSystem.IsWindows())
                {
                    using var mos = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                    foreach (ManagementBaseObject o in mos.Get())
                    {
                        var val = o["ProcessorId"]?.ToString() ?? "";
                        cpu = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(val)))[..4];
                        break;
                    }
                }
            }
            catch { }

            // Motherboard: first 4 hex chars of the hash
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var mos = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                    foreach (ManagementBaseObject o in mos.Get())
                    {
                        var val = o["SerialNumber"]?.ToString() ?? "";
                        mb = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(val)))[..4];
                        break;
                    }
                }
            }
            catch { }

            // Disk: first 4 hex chars of the hash
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var mos = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0");
                    foreach (ManagementBaseObject o in mos.Get())
                    {
                        var val = o["SerialNumber"]?.ToString()?.Trim() ?? "";
                        disk = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(val)))[..4];
                        break;
                    }
                }
            }
            catch { }

            return $"CPU:{cpu}-MB:{mb}-DSK:{disk}";
        }

        /// <summary>Return a human-readable status combining activation + trial.</summary>
        public LicenseValidationResult GetCurrentLicenseStatus() => ValidateLicense();

        /// <summary>Delete the local license file (revert to trial).</summary>
        public void DeactivateLicense()
        {
            // After deletion, ValidateLicense falls back to the trial, which reuses any stored
            // start date, so a stale start date can mean the trial is already expired.
            if (File.Exists(LicenseFile))
                File.Delete(LicenseFile);
        }

        // ──────────────────────────── private helpers ────────────────────────────

        private LicenseValidationResult ValidateActivatedLicense(LicenseInfo info)
        {
            // Signature is checked first so that fields from an altered file are never trusted for
            // the machine or expiry checks.
            if (!VerifySignature(info))
            {
                return new LicenseValidationResult
                {
                    IsValid = false,
                    Message = "License signature is invalid. The license file may have been tampered with."
                };
            }

            var currentFingerprint = GetMachineFingerprint();
            if (!string.Equals(info.MachineFingerprint, currentFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                return new LicenseValidationResult
                {
                    IsValid = false,
                    Message = "This license is not valid for this machine."
                };
            }

            // A null ExpiryDate means a perpetual license and skips this check. Expiry is compared
            // to UtcNow, so stored dates are expected in UTC.
            if (info.ExpiryDate.HasValue && info.ExpiryDate.Value < DateTime.UtcNow)
            {
                return new LicenseValidationResult
                {
                    IsValid = false,
                    Type = info.Type,
                    LicensedTo = info.LicensedTo,
                    ExpiryDate = info.ExpiryDate,
                    Message = "Your license has expired. Please renew to continue using galriNex."
                };
            }

            return new LicenseValidationResult
            {
                IsValid = true,
                Type = info.Type,
                LicensedTo = info.LicensedTo,
                MaxEmployees = info.MaxEmployees,
                ExpiryDate = info.ExpiryDate,
                Message = $"Licensed to {info.LicensedTo} ({info.Type})"
            };
        }

        /// <summary>
        /// Trial results always carry IsTrial, but only a running trial gets Type Trial and the
        /// employee cap.
        /// </summary>
        private LicenseValidationResult ValidateTrialStatus()
        {
            var trialStart = GetOrCreateTrialStart();
            var elapsed = DateTime.UtcNow - trialStart;
            // Elapsed days are truncated toward zero. A start 29.9 days ago gives 30 - 29 = 1 day
            // remaining and is still valid, while 30.0 days gives 0 and expires.
            var remaining = TrialDays - (int)elapsed.TotalDays;

            if (remaining <= 0)
            {
                return new LicenseValidationResult
                {
                    IsValid = false,
                    IsTrial = true,
                    TrialDaysRemaining = 0,
                    Message = "Your trial period has expired. Please activate a license to continue."
                };
            }

            return new LicenseValidationResult
            {
                IsValid = true,
                IsTrial = true,
                Type = LicenseType.Trial,
                MaxEmployees = TrialMaxEmployees,
                TrialDaysRemaining = remaining,
                Message = $"Trial mode – {remaining} day{(remaining == 1 ? "" : "s")} remaining"
            };
        }

        // ── Trial tracking: 3 redundant stores, earliest date wins ────────────────

        private DateTime GetOrCreateTrialStart()
        {
            // An unreadable or missing store returns null and is simply left out rather than
            // failing the whole lookup.
            var fromFile = ReadTrialFromFile(TrialFile);
            var fromBackup = ReadTrialFromFile(TrialFileBackup);
            var fromRegistry = ReadTrialFromRegistry();

            var dates = new List<DateTime>();
            if (fromFile.HasValue) dates.Add(fromFile.Value);
            if (fromBackup.HasValue) dates.Add(fromBackup.Value);
            if (fromRegistry.HasValue) dates.Add(fromRegistry.Value);

            DateTime canonical;
            if (dates.Count > 0)
            {
                // The earliest date wins, so a store holding a later date cannot extend the trial.
                // All three stores are then rewritten with that date on every validation.
                canonical = dates.Min();
                // Re-sync all stores so they stay consistent
                WriteTrialToFile(TrialFile, canonical);
                WriteTrialToFile(TrialFileBackup, canonical);
                WriteTrialToRegistry(canonical);
                return canonical;
            }

            // No store has a date – create fresh
            canonical = DateTime.UtcNow;
            WriteTrialToFile(TrialFile, canonical);
            WriteTrialToFile(TrialFileBackup, canonical);
            WriteTrialToRegistry(canonical);
            return canonical;
        }

        private DateTime? ReadTrialFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                var encrypted = File.ReadAllBytes(path);
                // LocalMachine scope means the file decrypts only on the machine that wrote it,
                // and the entropy must match the bytes used in WriteTrialToFile.
                var dateBytes = ProtectedData.Unprotect(encrypted, GetEntropy(), DataProtectionScope.LocalMachine);
                var dateText = Encoding.UTF8.GetString(dateBytes);
                // RoundtripKind keeps the UTC kind written by the "O" format, so the value stays
                // comparable with DateTime.UtcNow.
                if (DateTime.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
                    return dt;
            }
            catch { /* corrupted - ignore */ }
            return null;
        }

        private void WriteTrialToFile(string path, DateTime date)
        {
            try
            {
                var dir = Path.GetDirectoryName(path)!;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The "O" round-trip format is used so that ReadTrialFromFile parses back the
                // exact same instant and kind.
                var dateBytes = Encoding.UTF8.GetBytes(date.ToString("O", CultureInfo.InvariantCulture));
                var encrypted = ProtectedData.Protect(dateBytes, GetEntropy(), DataProtectionScope.LocalMachine);
                File.WriteAllBytes(path, encrypted);
                // SetAttributes replaces all existing attributes with Hidden alone. Any failure in
                // this method is ignored, so a store that cannot be written simply stays absent or
                // stale.
                File.SetAttributes(path, FileAttributes.Hidden);
            }
            catch { /* best-effort */ }
        }

        private DateTime? ReadTrialFromRegistry()
        {
            // Off Windows there is no registry, so only the two files count toward the earliest
            // date.
            if (!OperatingSystem.IsWindows()) return null;

            // Check both LocalMachine (machine-wide install) and CurrentUser (fallback)
            DateTime? fromLm = null;
            DateTime? fromCu = null;

            try
            {
                using var lmKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryTrialKey);
                if (lmKey?.GetValue(RegistryTrialValue) is string lmVal &&
                    DateTime.TryParse(lmVal, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lmDt))
                    fromLm = lmDt;
            }
            catch { }

            try
            {
                using var cuKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryTrialKey);
                if (cuKey?.GetValue(RegistryTrialValue) is string cuVal &&
                    DateTime.TryParse(cuVal, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var cuDt))
                    fromCu = cuDt;
            }
            catch { }

            // When both hives hold a value, the earlier one is returned, matching the
            // earliest-wins rule used across stores.
            if (fromLm.HasValue && fromCu.HasValue)
                return fromLm.Value < fromCu.Value ? fromLm : fromCu;
            return fromLm ?? fromCu;
        }

        private void WriteTrialToRegistry(DateTime date)
        {
            if (!OperatingSystem.IsWindows()) return;

            var value = date.ToString("O", CultureInfo.InvariantCulture);

            // Write to both LocalMachine and CurrentUser for maximum survival
            try
            {
                // Writing under LocalMachine usually needs elevated rights. A failure here is
                // ignored, so the CurrentUser value may end up as the only registry copy.
                using var lmKey = Registry.LocalMachine.CreateSubKey(RegistryTrialKey);
                lmKey.SetValue(RegistryTrialValue, value, RegistryValueKind.String);
            }
            catch { }

            try
            {
                using var cuKey = Registry.CurrentUser.CreateSubKey(RegistryTrialKey);
                cuKey.SetValue(RegistryTrialValue, value, RegistryValueKind.String);
            }
            catch { }
        }

        /// <summary>
        /// These fixed bytes are passed to every DPAPI call. Changing them makes existing trial and
        /// license files undecryptable, and they are then read as absent.
        /// </summary>
        private static byte[] GetEntropy()
        {
            return Encoding.UTF8.GetBytes("galriNex-trial-2024");
        }

        private LicenseInfo? DecodeLicenseKey(string licenseKey) => DecodeLicenseKeyStatic(licenseKey);

        /// <summary>
        /// Verification always uses the embedded public key, so only keys signed by its matching
        /// private key pass.
        /// </summary>
        private bool VerifySignature(LicenseInfo info) => VerifySignatureWithKey(info, PublicKeyBase64);

        // ── internal static helpers (also used by the license generator) ─────────

        internal static string BuildSignablePayload(LicenseInfo info) =>
            $"{info.LicenseKey}|{info.LicensedTo}|{(int)info.Type}|{info.MachineFingerprint}|{info.MaxEmployees}|{info.IssuedDate:O}|{(info.ExpiryDate.HasValue ? info.ExpiryDate.Value.ToString("O") : "PERPETUAL")}";

        /// <summary>
        /// Signs the UTF-8 bytes of the same payload the verifier rebuilds, using ECDSA with
        /// SHA-256 and a PEM private key, and returns the signature as Base64.
        /// </summary>
        internal static string SignPayload(LicenseInfo info, string privateKeyPem)
        {
            var payload = BuildSignablePayload(info);
            var data = Encoding.UTF8.GetBytes(payload);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(privateKeyPem);
            var sig = ecdsa.SignData(data, HashAlgorithmName.SHA256);
            return Convert.ToBase64String(sig);
        }

        internal static bool VerifySignatureWithKey(LicenseInfo info, string publicKeyBase64)
        {
            // Any exception, such as a null or non-Base64 Signature or an unreadable key, is
            // reported as a failed verification rather than thrown.
            try
            {
                var payload = BuildSignablePayload(info);
                var data = Encoding.UTF8.GetBytes(payload);
                var sig = Convert.FromBase64String(info.Signature);
                using var ecdsa = ECDsa.Create();
                var pubKeyBytes = Convert.FromBase64String(publicKeyBase64);
                ecdsa.ImportSubjectPublicKeyInfo(pubKeyBytes, out _);
                return ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256);
            }
            catch
            {
                return false;
            }
        }

        // ── Key encoding: Base64(JSON payload).Base64(Signature) ─────────────

        internal static string BuildFullLicenseKey(LicenseInfo info)
        {
            var payloadJson = JsonSerializer.Serialize(new
            {
                info.LicenseKey,
                info.LicensedTo,
                Type = info.Type,
                info.MachineFingerprint,
                info.MaxEmployees,
                info.IssuedDate,
                info.ExpiryDate
            });
            var payloadB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson));
            // For example, payload "eyJ..." and signature "MEU..." give "eyJ...MEU..." with a '.'
            // between the two parts.
            return payloadB64 + "." + info.Signature;
        }

        internal static LicenseInfo? DecodeLicenseKeyStatic(string licenseKey)
        {
            try
            {
                // Strip all whitespace (spaces, tabs) that may come from the generator output
                var cleaned = new string(licenseKey.Where(c => !char.IsWhiteSpace(c)).ToArray());

                // A key with no dot, or with more than one, is rejected here.
                var parts = cleaned.Split('.');
                if (parts.Length != 2) return null;

                var payloadJson = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                // Default serializer options match properties by exact name, which works because
                // BuildFullLicenseKey emits LicenseInfo's own property names.
                var info = JsonSerializer.Deserialize<LicenseInfo>(payloadJson);
                if (info is null) return null;

                // The signature is attached separately, so the object matches the signed fields
                // plus the Signature that VerifySignature checks.
                info.Signature = parts[1];
                return info;
            }
            catch
            {
                return null;
            }
        }

        private void SaveLicense(LicenseInfo info)
        {
            if (!Directory.Exists(LicenseDir))
                Directory.CreateDirectory(LicenseDir);

            // The whole LicenseInfo, including Signature, is saved, so ValidateActivatedLicense
            // can re-verify it at every start. Exceptions from here propagate to ActivateLicense.
            var json = JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), GetEntropy(), DataProtectionScope.LocalMachine);
            File.WriteAllBytes(LicenseFile, encrypted);
        }

        private LicenseInfo? LoadLicense()
        {
            if (!File.Exists(LicenseFile)) return null;
            try
            {
                var encrypted = File.ReadAllBytes(LicenseFile);
                var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, GetEntropy(), DataProtectionScope.LocalMachine));
                // A missing file, a file copied from another machine, or corrupt JSON all yield
                // null, which sends ValidateLicense to the trial path.
                return JsonSerializer.Deserialize<LicenseInfo>(json);
            }
            catch { return null; }
        }
    }
}
