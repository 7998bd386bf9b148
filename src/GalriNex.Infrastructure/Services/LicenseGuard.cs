/*
 * Holds process-wide license state cached from a LicenseService and turns it into exceptions
 * wherever callers must be licensed. Initialize stores the service and validates once, and Refresh
 * re-reads the result. The Enforce methods only read the cached flag and limit, so a license
 * change is not seen until Refresh runs again.
 */
using GalriNex.Domain.Entities;

namespace GalriNex.Infrastructure.Services
{
    public static class LicenseGuard
    {
        private static LicenseService? _service;
        private static bool _validated;
        /// <summary>
        /// Before any successful Refresh this limit is unlimited, but _validated is false, so both
        /// Enforce methods still throw.
        /// </summary>
        private static int _maxEmployees = int.MaxValue;

        public static void Initialize(LicenseService service)
        {
            _service = service;
            Refresh();
        }

        public static void Refresh()
        {
            if (_service is null) return;
            var result = _service.ValidateLicense();
            _validated = result.IsValid;
            // An invalid result sets the limit to zero.
            _maxEmployees = result.IsValid ? result.MaxEmployees : 0;
        }

        public static void EnforceEmployeeLimit(int currentActiveCount)
        {
            if (!_validated)
                throw new InvalidOperationException("No valid license. Please activate a license to continue.");

            if (!IntegrityCheck.IsValid)
                throw new InvalidOperationException("Application integrity check failed. Please reinstall the application.");

            // The count is of employees already active, so with the trial limit of 5 a count of 5
            // throws and blocks a sixth.
            if (currentActiveCount >= _maxEmployees)
                throw new InvalidOperationException(
                    $"Employee limit reached ({_maxEmployees}). Please upgrade your license to add more employees.");
        }

        public static void EnforceValidLicense()
        {
            if (!_validated)
                throw new InvalidOperationException("No valid license. Please activate a license to continue.");

            if (!IntegrityCheck.IsValid)
                throw new InvalidOperationException("Application integrity check failed. Please reinstall the application.");
        }

        public static int MaxEmployees => _maxEmployees;
        public static bool HasValidLicense => _validated;
    }
}
