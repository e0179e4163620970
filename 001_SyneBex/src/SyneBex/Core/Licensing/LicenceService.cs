using System;

namespace SyneBex.Core.Licensing
{
    /// <summary>
    /// The licence state machine: whether the installation is running on a trial, has run out, has a valid key, or has been tampered with.
    ///
    /// All of it runs inside the service's own process. The trial start date and the key are kept in the settings store
    /// with an integrity guard (see LicenceStore); the key is bound to the installation ID (see InstallationId and LicenceKey).
    /// </summary>
    public sealed class LicenceService
    {
        public const int TrialDays = 7;

        private readonly LicenceStore _store;
        private readonly Func<DateTime> _utcNow;
        private readonly Func<string> _installationId;

        /// <summary>Production wiring: the system clock, the settings store and the per-machine ID.</summary>
        public LicenceService(ILicenceSettings settings)
            : this(new LicenceStore(settings), () => InstallationId.Derive(MachineIdentity.Resolve(settings), LicenceSalts.MachineSalt()), () => DateTime.UtcNow)
        {
        }

        /// <summary>
        /// Test and alternate wiring: the store, the ID and the clock are all supplied, so the state machine can be
        /// exercised without the real settings store, clock or machine identity.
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

        /// <summary>
        /// Reads the stored record and works out what state the installation is in, starting the trial on first contact.
        ///
        /// Deterministic order:
        /// 1. Load the local record. Tampered -> TAMPERED.
        /// 2. Key stored and check passes -> ACTIVATED.
        /// 3. No TrialStarted -> stamp UTC now and save. The trial exists from here on.
        /// 4. expires = TrialStarted + 7 days. now &lt; expires -> TRIAL RUNNING with days remaining.
        /// 5. Otherwise -> TRIAL EXPIRED.
        ///
        /// In steps 4 and 5 a stored key that does not check out is reported through StoredKeyRejected.
        /// </summary>
        public LicenceStatus Evaluate()
        {
            // The ID is resolved on every call. Without a MachineGuid the first call may write the
            // fallback entry.
            string id = _installationId();
            LicenceRecord record = _store.Load(id);

            if (record.IsTampered)
            {
                // Tampered takes precedence even over a stored key that would check out.
                return new LicenceStatus(LicenceState.Tampered, id, 0, 0, false);
            }

            bool storedKeyRejected = false;
            if (!string.IsNullOrEmpty(record.Key))
            {
                LicenceKeyCheck check = LicenceKey.Check(record.Key, id);
                if (check.IsValid)
                {
                    // A valid key wins before the trial is looked at, so an activated install
                    // never has its trial started.
                    return new LicenceStatus(LicenceState.Activated, id, 0, check.Version, false);
                }
                storedKeyRejected = true;
            }

            if (!record.TrialStarted.HasValue)
            {
                // The clock is read once to start the trial and again below, so days remaining are
                // measured from this same moment.
                record.TrialStarted = _utcNow();
                _store.Save(id, record);
            }

            DateTime trialDue = record.TrialStarted.Value.AddDays(TrialDays);
            TimeSpan left = trialDue - _utcNow();
            // At exactly seven days the trial has expired, not run its last moment.
            if (left <= TimeSpan.Zero)
            {
                return new LicenceStatus(LicenceState.TrialExpired, id, 0, 0, storedKeyRejected);
            }

            // Rounds up: 6.1 days left shows as 7, and 0.2 shows as 1.
            int daysRemaining = (int)Math.Ceiling(left.TotalDays);
            return new LicenceStatus(LicenceState.TrialRunning, id, daysRemaining, 0, storedKeyRejected);
        }

        /// <summary>
        /// Checks the key the user has typed and, when it is valid, stores it.
        ///
        /// The key is checked before anything is written, so a wrong key leaves the stored record untouched;
        /// once it is accepted the key, the start date and the activation time are written together,
        /// so the guard recorded alongside them is one that verifies.
        /// </summary>
        public LicenceActivationResult Activate(string typedKey)
        {
            string id = _installationId();

            // Checking first means a wrong key never touches the store, including a tampered
            // record.
            LicenceKeyCheck check = LicenceKey.Check(typedKey, id);
            if (!check.IsValid)
            {
                return new LicenceActivationResult(false, check.Problem, null);
            }

            // A tampered record's trial start is not carried over; the new record replaces the old one whole.
            LicenceRecord existing = _store.Load(id);
            // Carrying the trial start over keeps it in the record that the guard is recomputed
            // over.
            DateTime? trialStarted = existing.IsTampered ? null : existing.TrialStarted;

            LicenceRecord record = new LicenceRecord
            {
                Key = LicenceKey.Group(CrockfordBase32.Fold(typedKey)),
                TrialStarted = trialStarted,
                ActivatedAt = _utcNow(),
            };
            _store.Save(id, record);

            return new LicenceActivationResult(true, LicenceKeyProblem.None, new LicenceStatus(LicenceState.Activated, id, 0, check.Version, false));
        }

        /// <summary>The installation ID as this service instance sees it, for the service host to display.</summary>
        public string GetInstallationId()
        {
            return _installationId();
        }
    }
}
