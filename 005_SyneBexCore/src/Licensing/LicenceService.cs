using System;
using SyneBex.Core.Licensing;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// Decides whether this installation is allowed to use the app, and records why.
    /// </summary>
    public sealed class LicenceService
    {
        /// <summary>Seven days, counted forward from the instant the trial is recorded.</summary>
        public const int TrialDays = 7;

        private readonly LicenceStore _store;
        private readonly Func<DateTime> _utcNow;
        private readonly Func<string> _installationId;

        /// <summary>The production wiring: this machine's real MachineGuid and the shipped salt.</summary>
        public LicenceService(ILicenceSettings settings)
            : this(
                new LicenceStore(settings),
                delegate { return InstallationId.Derive(MachineIdentity.Resolve(settings), LicenceSalts.MachineSalt()); },
                delegate { return DateTime.UtcNow; })
        {
        }

        /// <summary>
        /// Test wiring: the installation identity and the clock are injected, so the scheme can be
        /// verified without touching the registry or waiting seven days.
        /// </summary>
        public LicenceService(LicenceStore store, Func<string> installationId, Func<DateTime> utcNow)
        {
            if (store == null) throw new ArgumentNullException("store");
            if (installationId == null) throw new ArgumentNullException("installationId");
            if (utcNow == null) throw new ArgumentNullException("utcNow");

            _store = store;
            _installationId = installationId;
            _utcNow = utcNow;
        }

        /// <summary>Works out the current position and records it.</summary>
        public LicenceStatus Evaluate()
        {
            // The identifier is resolved once per call, so the load and every check within one
            // evaluation use the same value.
            string id = _installationId();
            LicenceRecord record = _store.Load(id);

            // Tampering outranks everything, including a stored key that would verify.
            if (record.IsTampered)
            {
                return new LicenceStatus(LicenceState.Tampered, id, 0, 0, false);
            }

            bool storedKeyRejected = false;
            // A verifying stored key wins before the trial dates are looked at.
            if (!string.IsNullOrEmpty(record.Key))
            {
                LicenceKeyCheck check = LicenceKey.Check(record.Key, id);
                if (check.IsValid)
                {
                    return new LicenceStatus(LicenceState.Activated, id, 0, check.Version, false);
                }

                // A stored key that no longer verifies falls back to the trial.
                storedKeyRejected = true;
            }

            // The trial starts on the first evaluation with no start recorded. Saving here also
            // writes the guard, so the next load is consistent.
            if (!record.TrialStarted.HasValue)
            {
                record.TrialStarted = _utcNow();
                _store.Save(id, record);
            }

            // The trial ends seven days after the recorded start, at the same time of day. For
            // example, a start on day 0 at 10:00 expires on day 7 at 10:00.
            TimeSpan remaining = record.TrialStarted.Value.AddDays(TrialDays) - _utcNow();
            if (remaining <= TimeSpan.Zero)
            {
                return new LicenceStatus(LicenceState.TrialExpired, id, 0, 0, storedKeyRejected);
            }

            // Rounding up means 6.2 days left shows as 7, and any fraction of the last day shows
            // as 1.
            int daysRemaining = (int)Math.Ceiling(remaining.TotalDays);
            return new LicenceStatus(LicenceState.TrialRunning, id, daysRemaining, 0, storedKeyRejected);
        }

        /// <summary>
        /// Records a key if it matches this installation.
        /// </summary>
        public LicenceActivationResult Activate(string typedKey)
        {
            string id = _installationId();
            // The key is checked before the store is loaded, so a rejected key never touches
            // stored state.
            LicenceKeyCheck check = LicenceKey.Check(typedKey, id);

            if (!check.IsValid)
            {
                return new LicenceActivationResult(false, check.Problem, null);
            }

            // Only the trial start is taken from the existing record; its stored key is replaced.
            LicenceRecord existing = _store.Load(id);
            LicenceRecord record = new LicenceRecord
            {
                Key = LicenceKey.Group(CrockfordBase32.Fold(typedKey)),

                // The trial start of a tampered record is not carried over.
                TrialStarted = existing.IsTampered ? (DateTime?)null : existing.TrialStarted,
                ActivatedAt = _utcNow()
            };
            // Saving writes a fresh guard, so a tampered record becomes untampered again after a
            // successful activation.
            _store.Save(id, record);

            return new LicenceActivationResult(true, LicenceKeyProblem.None, new LicenceStatus(LicenceState.Activated, id, 0, check.Version, false));
        }

        /// <summary>The installation identifier, for showing the operator.</summary>
        public string GetInstallationId()
        {
            return _installationId();
        }
    }

    /// <summary>The outcome of an activation attempt.</summary>
    public sealed class LicenceActivationResult
    {
        internal LicenceActivationResult(bool succeeded, LicenceKeyProblem problem, LicenceStatus status)
        {
            // Status is null on failure, so callers must test Succeeded first.
            Succeeded = succeeded;
            Problem = problem;
            Status = status;
        }

        /// <summary>True when the key was recorded.</summary>
        public bool Succeeded { get; }

        /// <summary>Why it failed; <see cref="LicenceKeyProblem.None"/> on success.</summary>
        public LicenceKeyProblem Problem { get; }

        /// <summary>The resulting position on success; <c>null</c> on failure.</summary>
        public LicenceStatus Status { get; }
    }
}
