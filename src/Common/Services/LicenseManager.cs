/*
 * Polls a hardware dongle on a fixed interval and mirrors what it reads into the application-wide
 * edition, a feature bitmask and a serial code. StartAsync awaits one refresh, then starts a
 * PeriodicTimer loop that calls RefreshAsync on each tick. A one-slot semaphore keeps manual and
 * timed refreshes from overlapping. Each refresh compares snapshots taken before and after and
 * raises LicenseStatusChanged only when they differ. Failed reads are counted, and the state drops
 * to trial once the count reaches the configured limit.
 */
using Talrovel.Enums;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovel.Common.Services
{
    public sealed class LicenseManager : IDisposable
    {
        private readonly TimeSpan _checkInterval;
        private readonly int _maxConsecutiveFailures;
        /// <summary>
        /// Held for the whole of RefreshAsync, so the before snapshot, the read and the event of
        /// one refresh are never interleaved with another refresh.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new(1, 1);

        private PeriodicTimer? _timer;
        /// <summary>
        /// A non-null value marks the manager as started; StartAsync and StopAsync both test it.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _monitorTask;
        private bool _disposed;

        public string CurrentSerialCode { get; private set; } = string.Empty;

        public LicenseManager(
            TimeSpan? checkInterval = null,
            int maxConsecutiveFailures = 3)
        {
            // A null interval means 5 seconds.
            _checkInterval = checkInterval ?? TimeSpan.FromSeconds(5);
            // A limit below 1 is raised to 1, so passing 0 or -2 makes the first failed read fall
            // back to trial.
            _maxConsecutiveFailures = Math.Max(1, maxConsecutiveFailures);
        }

        public Edition CurrentEdition
        {
            // Backed by the static App.Edition, so the edition set here is shared with the rest of
            // the application.
            get => App.Edition;
            set => App.Edition = value;
        }

        public uint CurrentFeatureLicense { get; private set; }

        /// <summary>
        /// Only Full counts as licensed; Demo and Trial do not.
        /// </summary>
        public bool IsLicensed => CurrentEdition == Edition.Full;

        public int ConsecutiveFailureCount { get; private set; }

        public DateTime? LastCheckedAt { get; private set; }

        public event EventHandler<LicenseStatusChangedEventArgs>? LicenseStatusChanged;

        /// <summary>
        /// A second call while started returns at once. The first refresh is awaited before the
        /// timer exists, so the returned task completes after one read or one counted failure. The
        /// loop is not awaited; its task is kept for StopAsync.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();

            if (_cts is not null)
            {
                return;
            }

            // Linking lets either the caller's token or StopAsync end the loop.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            await RefreshAsync().ConfigureAwait(false);

            _timer = new PeriodicTimer(_checkInterval);
            _monitorTask = MonitorLoopAsync(_cts.Token);
        }

        /// <summary>
        /// Does nothing when not started. It cancels, waits for the loop to finish its current
        /// refresh, then disposes and clears the fields so StartAsync can run again.
        /// </summary>
        public async Task StopAsync()
        {
            if (_cts is null)
            {
                return;
            }

            _cts.Cancel();

            if (_monitorTask is not null)
            {
                try
                {
                    await _monitorTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }

            _timer?.Dispose();
            _cts.Dispose();

            _timer = null;
            _cts = null;
            _monitorTask = null;
        }

        /// <summary>
        /// With the default limit of 3, a Full license followed by two failed reads keeps Full with
        /// a count of 2. The third failure switches to Trial with no features and an empty serial,
        /// and the event fires once for that switch.
        /// </summary>
        public async Task RefreshAsync()
        {
            ThrowIfDisposed();

            await _refreshLock.WaitAsync().ConfigureAwait(false);

            try
            {
                // Taken inside the lock, so the comparison covers only this refresh's changes.
                LicenseSnapshot previousSnapshot = CreateSnapshot();

                bool readSucceeded = TryReadLicense(out LicenseReadResult result);
                // Set on success and failure alike.
                LastCheckedAt = DateTime.Now;

                if (readSucceeded)
                {
                    ConsecutiveFailureCount = 0;
                    ApplyReadResult(result);
                }
                else
                {
                    ConsecutiveFailureCount++;

                    // Because the test is >= rather than ==, every failure past the limit applies
                    // trial state again.
                    if (ConsecutiveFailureCount >= _maxConsecutiveFailures)
                    {
                        ApplyTrialState();
                    }
                }

                LicenseSnapshot currentSnapshot = CreateSnapshot();

                // Record struct equality compares the edition, the mask and the serial string by
                // value.
                if (!previousSnapshot.Equals(currentSnapshot))
                {
                    // Runs on whichever thread performs the refresh, often a thread-pool thread
                    // from the timer loop. The refresh lock is still held at this point.
                    OnLicenseStatusChanged(previousSnapshot, currentSnapshot);
                }
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Every bit of the mask must be set, and only while licensed. With license 6 (binary 110),
        /// mask 2 gives true and mask 3 gives false; mask 0 is true whenever the edition is Full.
        /// </summary>
        public bool HasFeature(uint featureMask)
        {
            return IsLicensed &&
                   (CurrentFeatureLicense & featureMask) == featureMask;
        }

        private async Task MonitorLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (_timer is not null &&
                       await _timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                {
                    await RefreshAsync().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// In Demo the dongle is not touched; the current values are echoed back as a success, so
        /// failures never accumulate and Demo stays. Otherwise index 0 must hold an unsigned number
        /// and index 1 the serial text. Any nonzero read status, unparsable number or exception
        /// returns false.
        /// </summary>
        private bool TryReadLicense(out LicenseReadResult result)
        {
            result = default;

            if (CurrentEdition == Edition.Demo)
            {
                result = new LicenseReadResult
                {
                    Edition = Edition.Demo,
                    FeatureLicense = CurrentFeatureLicense,
                    SerialCode = CurrentSerialCode
                };

                return true;
            }

            // Any return other than 1 counts as a failed read.
            if (Talrovel.Resources.Libraries.Rockey2.RY2_Find() != 1)
            {
                return false;
            }

            int hardwareId = 0;
            int handle = -1;

            try
            {
                handle = Talrovel.Resources.Libraries.Rockey2.RY2_Open(1, -375834710, ref hardwareId);

                StringBuilder featureLicenseBuffer = new("0", 512);
                StringBuilder serialCodeBuffer = new("0", 512);

                uint featureLicense = 0;
                string serialCode = string.Empty;
                Edition edition = Edition.Trial;

                uint result0 = Talrovel.Resources.Libraries.Rockey2.RY2_Read(handle, 0, featureLicenseBuffer);
                if (result0 != 0)
                {
                    return false;
                }

                // For example, "12" gives mask 12, while empty or non-numeric text fails the whole
                // read rather than becoming 0.
                if (!uint.TryParse(featureLicenseBuffer.ToString(), out featureLicense))
                {
                    return false;
                }

                uint result1 = Talrovel.Resources.Libraries.Rockey2.RY2_Read(handle, 1, serialCodeBuffer);
                if (result1 != 0)
                {
                    return false;
                }

                serialCode = serialCodeBuffer.ToString();

                // A readable mask of 0 yields Trial as a success, which still resets the failure
                // count.
                if (featureLicense > 0)
                {
                    edition = Edition.Full;
                }

                result = new LicenseReadResult
                {
                    Edition = edition,
                    FeatureLicense = featureLicense,
                    SerialCode = serialCode
                };

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The handle starts at -1, so Close runs only after Open has returned a
                // non-negative handle. Errors from Close are swallowed so they cannot escape the
                // method.
                if (handle >= 0)
                {
                    try
                    {
                        Talrovel.Resources.Libraries.Rockey2.RY2_Close(handle);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void ApplyReadResult(LicenseReadResult result)
        {
            CurrentEdition = result.Edition;
            CurrentFeatureLicense = result.FeatureLicense;
            // A null serial is stored as empty text.
            CurrentSerialCode = result.SerialCode ?? string.Empty;
        }

        private void ApplyTrialState()
        {
            // Because this writes App.Edition, the trial fallback is visible application-wide.
            CurrentEdition = Edition.Trial;
            CurrentFeatureLicense = 0;
            CurrentSerialCode = string.Empty;
        }

        private LicenseSnapshot CreateSnapshot()
        {
            return new LicenseSnapshot(
                CurrentEdition,
                CurrentFeatureLicense,
                CurrentSerialCode);
        }

        private void OnLicenseStatusChanged(
            LicenseSnapshot previous,
            LicenseSnapshot current)
        {
            LicenseStatusChanged?.Invoke(
                this,
                new LicenseStatusChangedEventArgs(previous, current));
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(LicenseManager));
            }
        }

        /// <summary>
        /// Carries one successful read from TryReadLicense to ApplyReadResult.
        /// </summary>
        private readonly record struct LicenseReadResult
        {
            public Edition Edition { get; init; }

            public uint FeatureLicense { get; init; }

            public string SerialCode { get; init; }
        }

        public readonly record struct LicenseSnapshot(
            Edition Edition,
            uint FeatureLicense,
            string SerialCode);

        /// <summary>
        /// Blocks on StopAsync, then disposes the lock. _disposed is set last; after that,
        /// StartAsync and RefreshAsync throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            StopAsync().GetAwaiter().GetResult();
            _refreshLock.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    /// Holds the before and after snapshots of one refresh that changed the license state.
    /// </summary>
    public sealed class LicenseStatusChangedEventArgs : EventArgs
    {
        public LicenseStatusChangedEventArgs(
            LicenseManager.LicenseSnapshot previous,
            LicenseManager.LicenseSnapshot current)
        {
            Previous = previous;
            Current = current;
        }

        public LicenseManager.LicenseSnapshot Previous { get; }

        public LicenseManager.LicenseSnapshot Current { get; }
    }
}
