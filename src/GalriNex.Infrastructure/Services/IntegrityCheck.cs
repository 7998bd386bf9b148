using System.Security.Cryptography;

namespace GalriNex.Infrastructure.Services;

/// <summary>
/// Checks integrity of critical assemblies to detect tampering.
/// Compares current assembly hashes against the hashes recorded at initialization.
/// </summary>
public static class IntegrityCheck
{
    private static readonly Dictionary<string, string> _knownHashes = new();
    private static bool _initialized;
    private static bool _integrityValid = true;

    /// <summary>
    /// Record the current hashes of the protected assemblies as the baseline.
    /// </summary>
    public static void Initialize()
    {
        if (_initialized) return;
        // The flag is set before hashing, so a second call never recomputes the baseline even if
        // the first found no assemblies.
        _initialized = true;

        // Compute current assembly hashes as baseline
        foreach (var assemblyName in GetProtectedAssemblyNames())
        {
            var hash = ComputeAssemblyHash(assemblyName);
            // Assemblies not yet loaded, dynamic, or without a file on disk are left out of the
            // baseline and are never checked later.
            if (hash != null)
            {
                _knownHashes[assemblyName] = hash;
            }
        }
    }

    /// <summary>
    /// Verify that protected assemblies haven't been tampered with.
    /// Returns false if any assembly hash doesn't match the known-good value.
    /// </summary>
    public static bool Verify()
    {
        // Without a recorded baseline the check passes, so Verify returns true until Initialize
        // has stored at least one hash.
        if (!_initialized || _knownHashes.Count == 0)
            return true; // Skip check if not initialized

        foreach (var (assemblyName, knownHash) in _knownHashes)
        {
            var currentHash = ComputeAssemblyHash(assemblyName);
            // A file that can no longer be read counts as a mismatch, and once set false the valid
            // flag is never reset to true.
            if (currentHash == null || currentHash != knownHash)
            {
                _integrityValid = false;
                return false;
            }
        }

        return _integrityValid;
    }

    /// <summary>
    /// Whether the last integrity check passed.
    /// </summary>
    public static bool IsValid => _integrityValid;

    /// <summary>
    /// List of assemblies to protect against tampering.
    /// </summary>
    private static string[] GetProtectedAssemblyNames()
    {
        return new[]
        {
            "GalriNex",
            "GalriNex.Infrastructure",
            "GalriNex.Application",
            "GalriNex.Domain"
        };
    }

    /// <summary>
    /// Compute SHA256 hash of a loaded assembly's file on disk.
    /// </summary>
    private static string? ComputeAssemblyHash(string assemblyName)
    {
        try
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == assemblyName);
            if (assembly == null || assembly.IsDynamic)
                return null;

            var location = assembly.Location;
            if (string.IsNullOrEmpty(location) || !File.Exists(location))
                return null;

            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(location);
            var hashBytes = sha256.ComputeHash(stream);
            return Convert.ToHexString(hashBytes);
        }
        catch
        {
            // Any I/O or security failure is reported as null, which Initialize skips and Verify
            // treats as a failure.
            return null;
        }
    }
}
