namespace QuabeLio;

/// <summary>Snapshot of dynamic copy-throttle behavior for the current batch run (diagnostics / summaries).</summary>
internal readonly record struct AdaptiveCopyThrottleMetrics(
	int StartLimit,
	int FinalLimit,
	int Ceiling,
	int PeakLimit,
	int RampUps,
	int RetryReductions,
	int ThroughputReductions,
	double BestBytesPerSecond);

/// <summary>
/// Gates concurrent per-file copies. Uses aggregate copy throughput roughly every 2.4s
/// to lower concurrency when bandwidth sags versus a learned peak and to raise it in small steps while throughput holds near that peak.
/// <see cref="NotifyCopyRetry"/> reduces concurrency by one after a copy retry.
/// </summary>
internal sealed class AdaptiveCopyThrottle
{
	/// <summary>
	/// Windows smaller than this total of destination bytes never lower the limit and only decay
	/// the peak; 10 MiB over a 2.4 s window is about 4.2 MiB/s.
	/// </summary>
	private const long DefaultMinPayloadBytesToDecrease = 10 * 1024 * 1024;
	private const long DefaultMinPayloadBytesToIncrease = 28 * 1024 * 1024;
	/// <summary>
	/// Throughput-driven changes need at least 6.5 s between them, so one limit change can show up
	/// in later windows before the next one.
	/// </summary>
	private const int MinMsBetweenThroughputDrivenChanges = 6500;
	private const int MinMsBetweenRetryDrivenChanges = 1600;
	/// <summary>Avoid reducing off a fake "peak" learned from tiny samples.</summary>
	private const double MinPeakBpsForSignal = 262_144;

	private readonly SyncOptions _opt;
	private readonly object _lockObj = new();
	/// <summary>
	/// Guarded by _lockObj; Enter blocks while this is at or above _limit, so lowering _limit never
	/// cancels copies already running.
	/// </summary>
	private int _inFlight;
	private int _limit;
	private readonly int _min;
	private readonly int _ceiling;
	private readonly int _startLimit;
	private readonly CopyWorkloadClass _workloadClass;
	private readonly StorageTuningClass _storageClass;
	private readonly long _minPayloadBytesToDecrease;
	private readonly long _minPayloadBytesToIncrease;
	private readonly int _stableWindowsToIncrease;
	/// <summary>First 4.5s: retries can reduce, but throughput-driven changes wait until <see cref="_warmupUntilMs"/>.</summary>
	private readonly long _warmupUntilMs;
	private long _windowAccumulatedBytes;
	private long _lastWindowTickMs;
	private double _peakBps;
	private double _bpsEma;
	private int _stableGoodWindows;
	private int _peakLimit;
	private int _rampUps;
	private int _retryReductions;
	private int _throughputReductions;
	/// <summary>
	/// Set to 1 by the single thread running MaybeAdjustCore; other writers skip adjustment instead
	/// of waiting for it.
	/// </summary>
	private int _adjustBusy;
	private long _lastThroughputLimitChangeMs;
	private long _lastRetryLimitChangeMs;

	internal AdaptiveCopyThrottle(SyncOptions opt, int initial, int min, int ceiling,
		CopyWorkloadClass workloadClass = CopyWorkloadClass.Mixed,
		StorageTuningClass storageClass = StorageTuningClass.LocalUnknown)
	{
		_opt = opt;
		_limit = initial;
		_startLimit = initial;
		_min = min;
		_ceiling = ceiling;
		_peakLimit = initial;
		_workloadClass = workloadClass;
		_storageClass = storageClass;
		// Tiny file workload: accept smaller payload windows so throughput governor reacts sooner than large-file defaults.
		_minPayloadBytesToDecrease = workloadClass == CopyWorkloadClass.TinyFiles
			? 3L * 1024 * 1024
			: DefaultMinPayloadBytesToDecrease;
		_minPayloadBytesToIncrease = workloadClass switch
		{
			CopyWorkloadClass.TinyFiles => 8L * 1024 * 1024,
			CopyWorkloadClass.LargeSequential => 48L * 1024 * 1024,
			_ => DefaultMinPayloadBytesToIncrease,
		};
		// Network storage ramps up after 2 good windows instead of 3, about 4.8 s of held
		// throughput instead of 7.2 s.
		_stableWindowsToIncrease = storageClass == StorageTuningClass.Network ? 2 : 3;
		_warmupUntilMs = Environment.TickCount64 + 4_500;
		_lastWindowTickMs = Environment.TickCount64;
	}

	/// <summary>Upper bound on parallel copies (the throttle ceiling).</summary>
	internal int ParallelDop => _ceiling;

	/// <summary>Creates a governor when enabled and the user did not set an explicit copy concurrency (those runs stay fixed).</summary>
	internal static AdaptiveCopyThrottle? TryCreate(SyncOptions opt, CopyTuning tuning)
	{
		if (!opt.TransferDynamicThrottleEnabled)
			return null;

		if (opt.MaxConcurrentFileCopies is not null)
			return null;

		// The start value, the floor and the ceiling all come from this clamped value; 32 is the
		// hard cap everywhere.
		var initial = Math.Clamp(tuning.MaxConcurrentFileCopies, 1, 32);
		// Conservative ceiling for most storage: ~1.5× initial cap (floor +4), hard max 32.
		var suggestedCeiling = initial + Math.Max(4, initial / 2);
		// An explicit ceiling below the start value is raised to it, so the ceiling is never below
		// the start limit. Example: start 8 gives 8 + max(4, 4) = 12.
		var ceiling = Math.Clamp(tuning.DynamicThrottleCeiling ?? suggestedCeiling, initial, 32);
		var min = tuning.DynamicThrottleFloor
				  ?? (initial <= 1 ? 1 : Math.Max(1, initial / 4));
		// The floor is kept below the start value whenever start > 1, so there is room to reduce;
		// with start 1 the floor stays 1.
		if (min >= initial)
			min = Math.Max(1, initial - 1);

		return new AdaptiveCopyThrottle(opt, initial, min, ceiling, tuning.WorkloadClass, tuning.StorageClass);
	}

	internal int CurrentLimitSnapshot
	{
		get
		{
			lock (_lockObj)
				return _limit;
		}
	}

	internal int CeilingSnapshot => _ceiling;

	internal AdaptiveCopyThrottleMetrics GetMetricsSnapshot()
	{
		lock (_lockObj)
			return new AdaptiveCopyThrottleMetrics(
				StartLimit: _startLimit,
				FinalLimit: _limit,
				Ceiling: _ceiling,
				PeakLimit: _peakLimit,
				RampUps: _rampUps,
				RetryReductions: _retryReductions,
				ThroughputReductions: _throughputReductions,
				BestBytesPerSecond: _peakBps);
	}

	public void Enter()
	{
		lock (_lockObj)
		{
			// Loops rather than waiting once: PulseAll wakes every waiter and only as many as the
			// current limit allows get through.
			while (_inFlight >= _limit)
				Monitor.Wait(_lockObj);
			_inFlight++;
		}
	}

	public void Exit()
	{
		lock (_lockObj)
		{
			_inFlight--;
			// PulseAll rather than Pulse because waiters re-check against a limit that may also
			// have changed.
			Monitor.PulseAll(_lockObj);
		}
	}

	/// <summary>Called from copy paths with bytes written to the destination stream.</summary>
	public void NotifyBytesWritten(long bytes)
	{
		if (bytes <= 0 || !_opt.TransferDynamicThrottleEnabled)
			return;

		// Bytes are counted even during warmup, so the first window after warmup also holds bytes
		// written during it.
		Interlocked.Add(ref _windowAccumulatedBytes, bytes);

		if (Environment.TickCount64 < _warmupUntilMs)
			return;

		// A non-blocking try-gate: a concurrent caller returns at once and its bytes simply add to
		// the next window.
		if (Interlocked.CompareExchange(ref _adjustBusy, 1, 0) != 0)
			return;
		try
		{
			MaybeAdjustCore();
		}
		finally
		{
			Interlocked.Exchange(ref _adjustBusy, 0);
		}
	}

	/// <summary>Invoked before another copy attempt — slow I/O reduces overlap soon after encountering it.</summary>
	public void NotifyCopyRetry()
	{
		if (!_opt.TransferDynamicThrottleEnabled)
			return;

		var now = Environment.TickCount64;
		string? msg = null;
		lock (_lockObj)
		{
			// This check returns before resetting the good-window streak, so retries inside the
			// 1.6 s cooldown leave the ramp-up count alone.
			if (now - _lastRetryLimitChangeMs < MinMsBetweenRetryDrivenChanges)
				return;
			_stableGoodWindows = 0;
			if (_limit <= _min)
				return;
			_limit--;
			_retryReductions++;
			_lastRetryLimitChangeMs = now;
			// Retry churn and throughput churn share the same dynamic throttle budget to avoid stacking reductions.
			_lastThroughputLimitChangeMs = now;
			msg = $"Dynamic throttle: {_limit} concurrent file copies (reduced after a slow I/O retry).";
			Monitor.PulseAll(_lockObj);
		}

		// Logging happens outside the lock so that progress handlers never run while copy threads
		// are blocked on it.
		if (msg is not null)
			Log(msg);
	}

	private void MaybeAdjustCore()
	{
		var now = Environment.TickCount64;

		double elapsedSeconds;
		long totalBytesWindow;
		lock (_lockObj)
		{
			elapsedSeconds = (now - _lastWindowTickMs) / 1000.0;
			if (elapsedSeconds < 2.4d)
				return;
			// The window is taken and reset under the lock; if this Exchange runs later than a
			// byte add, the bytes count toward the next window.
			totalBytesWindow = Interlocked.Exchange(ref _windowAccumulatedBytes, 0L);
			_lastWindowTickMs = now;
		}

		// The 0.25 s floor only guards the division; windows here are always at least 2.4 s.
		var sampleBps = totalBytesWindow / Math.Max(0.25, elapsedSeconds);

		string? adjustMsg = null;
		lock (_lockObj)
		{
			var before = _limit;

			if (totalBytesWindow < _minPayloadBytesToDecrease)
			{
				// A light window decays the peak by 9% and drops values under 1 KiB/s to zero, so
				// an idle stretch does not leave an old peak to compare against.
				_peakBps *= 0.91;
				if (_peakBps < 1024)
					_peakBps = 0;
				_bpsEma = _bpsEma <= 0 ? sampleBps : 0.12 * sampleBps + 0.88 * _bpsEma;
				return;
			}

			// Faster EMA on sustained payload so ramp-up tracks current bandwidth.
			_bpsEma = _bpsEma <= 0 ? sampleBps : (0.22 * sampleBps + 0.78 * _bpsEma);

			var emaNow = _bpsEma;

			// The peak decays 3.5% per window, so old bursts fade away. Example: peak 100 MB/s
			// with an EMA of 80 gives max(96.5, 80) = 96.5.
			_peakBps = Math.Max(_peakBps * 0.965, emaNow);

			if (_peakBps < MinPeakBpsForSignal)
				return;

			var cleared = _lastThroughputLimitChangeMs == 0 ||
						  now - _lastThroughputLimitChangeMs >= MinMsBetweenThroughputDrivenChanges;

			// A reduction needs the EMA below 48% of the peak. The peak is then reset to max(EMA,
			// 86% of the peak) so the next window does not trigger again at once.
			if (cleared && emaNow < _peakBps * 0.48 && _limit > _min)
			{
				_limit--;
				_throughputReductions++;
				_stableGoodWindows = 0;
				_peakBps = Math.Max(emaNow, _peakBps * 0.86);
				_lastThroughputLimitChangeMs = now;
				adjustMsg = $"Dynamic throttle: {_limit} concurrent file copies (throughput dipped vs recent peak in this window).";
			}
			else if (cleared && totalBytesWindow >= _minPayloadBytesToIncrease &&
					 emaNow >= _peakBps * 0.94 && _limit < _ceiling)
			{
				_stableGoodWindows++;
				if (_stableGoodWindows >= _stableWindowsToIncrease)
				{
					// Small steps only; the step size depends on the storage and workload class.
					var step = (_storageClass, _workloadClass) switch
					{
						(StorageTuningClass.Network, CopyWorkloadClass.TinyFiles) => 2,
						(StorageTuningClass.Network, _) => _limit < 8 ? 2 : Math.Max(1, _limit / 3),
						(StorageTuningClass.LocalLowSeekPenalty, CopyWorkloadClass.TinyFiles) => 3,
						(StorageTuningClass.LocalLowSeekPenalty, _) => _limit < 8 ? 2 : Math.Max(1, _limit / 3),
						_ => 1,
					};
					// The step is clipped at the ceiling. Example: network storage with limit 9
					// gives step 3 → 12, but only 11 if the ceiling is 11.
					_limit = Math.Min(_ceiling, _limit + step);
					_peakLimit = Math.Max(_peakLimit, _limit);
					_rampUps++;
					_stableGoodWindows = 0;
					_lastThroughputLimitChangeMs = now;
					adjustMsg =
						$"Dynamic throttle: {_limit} concurrent file copies (throughput held near peak for consecutive windows).";
				}
			}
			else
			{
				// Any window that is neither a reduction nor a good window ends the ramp-up
				// streak.
				_stableGoodWindows = 0;
			}

			// Wake waiters when the limit changed.
			if (_limit != before)
				Monitor.PulseAll(_lockObj);
		}

		if (adjustMsg is not null)
			Log(adjustMsg);
	}

	private void Log(string line) =>
		_opt.Progress?.Report((line, LogLevel.Info));
}
