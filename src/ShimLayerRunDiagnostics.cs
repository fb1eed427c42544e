/*
 * Runs hash-checked diagnostic script configurations and turns the diagnostic client's progress
 * updates into one progress stream for the caller. RunScriptAsync loads and checks every
 * configuration and confirms enumeration before it runs anything. It then runs each script group,
 * with interactive or sequential scripts on one task and parallel scripts on another. Updates
 * arrive through a Progress handler and a shared queue. Diag_ProgressChanged folds each update
 * into a static DiagnosticProgress under a lock, and a 30-second timer adds 1% while progress
 * stalls. The 100% report waits on an AutoResetEvent that the run's finally block sets, so static
 * state is shared by every instance.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Xml.Serialization;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.SupportAssist.Client.AgentContracts;
using System.Collections.Concurrent;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.SecurityHelper;

namespace Torritix.SupportAssist.Client.ShimLayer
{
    /// <summary>
    /// Diagnosis progress update
    /// </summary>
    public class ShimLayerRunDiagnostics : IShimLayerRunDiagnostics
    {
        #region Variables

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ShimLayerRunDiagnostics));

        /// <summary>
        /// progress update Handle For diag
        /// </summary>
        private Progress<ProgressUpdate> _diagProgressUpdateHandle = new();

        /// <summary>
        /// To store Last Progress value called
        /// </summary>
        private int _lastDiagProgressPercent = 0;

        /// <summary>
        /// Updated for diag
        /// </summary>
        private static readonly ProgressDataDiag diagProgress = new();

        /// <summary>
        /// Overall script result; ClearProgressData resets it to Passed, and it is attached as
        /// DiagProgress.Script by UpdateOverallScriptDetail and CancelDiagAndExceptionReport.
        /// </summary>
        private static ScriptResults scriptResult = new();

        public readonly IPluginResolver PluginResolver;

        /// <summary>
        /// Checks that enumeration has finished for a configuration and maps each script group to
        /// the diag types and script data that are run.
        /// </summary>
        public readonly IShimLayerEnumeration ShimLayerEnumeration;

        /// <summary>
        /// Timer config 30 secs
        /// </summary>

        private const int DiagTimerConfig = 30000;

        /// <summary>
        /// JSON list of file name and hash pairs, read from the script folder by
        /// ValidateScriptConfig.
        /// </summary>
        public const string HashValidationFileName = "HwScriptHash.json";

        /// <summary>
        /// Backing field for ProgramDataDir; it stays null until a lookup returns a value.
        /// </summary>
        private string programDataDir;

        /// <summary>
        /// Completed sub-tests keyed "deviceId,testKey,REKey", compared case-insensitively, e.g.
        /// "Dev1,test.a,RE1"; entries are removed once their device's completion is reported.
        /// </summary>
        private static Dictionary<string, TestResult> _completedSubTests = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts completion updates with OverallProgress 100 while more than one script is
        /// counted; used as the numerator of the derived percent.
        /// </summary>
        private static int _completedDiagCount { get; set; }
        /// <summary>
        /// True when more than one script is counted, which switches the percent from each update's
        /// OverallProgress to completed/total.
        /// </summary>
        private static bool _isDerivedScriptRunning { get; set; }
        /// <summary>
        /// -1 until SetCurrentScriptData counts the scripts; ClearProgressData sets it back to -1.
        /// </summary>
        private static int _totalDiagCount { get; set; } = -1;
        /// <summary>
        /// Sticky flags for the run, so a later consolidated result cannot replace a Cancelled or
        /// Failed outcome; ClearProgressData clears them.
        /// </summary>
        private static bool IsScriptCancelled = false;
        private static bool IsScriptFailed = false;

        // Queues for reading TechHub updates
        public static readonly Queue<ProgressUpdate> ProgressUpdateQueue = new Queue<ProgressUpdate>();

        /// <summary>
        /// Starts unsignaled. If Set is called while no thread waits, it stays signaled, so the
        /// next WaitOne for a 100% report returns at once.
        /// </summary>
        private static AutoResetEvent _diagnosticTestsProgressUpdateSync = new AutoResetEvent(false);
        /// <summary>
        /// Status test keys; their completed sub-tests are gathered across all devices instead of
        /// per device.
        /// </summary>
        private const string PciStatusDiagTestKey = "idiag.pci.status.test";
        private const string USBStatusDiagTestKey = "idiag.usb.status.test";
        
        /// <summary>
        /// Resolves the program data folder through the central data store plugin, blocking on the
        /// async call; a null result is not cached, so the next read asks again.
        /// </summary>
        private string ProgramDataDir
        {
            get
            {
                if (programDataDir == null)
                {
                    // If the plugin is not an ICentralDataStore, the property returns null and
                    // ValidateScriptConfig resolves the script folder with null.
                    var shimLayerPlugin = PluginResolver.GetExternalPlugin(ShimLayerInitialization.PluginAgent, typeof(ICentralDataStore));
                    if (shimLayerPlugin is ICentralDataStore centralDataStore)
                    {
                        programDataDir = centralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult()
                            ?.ProgramDataDir;
                    }
                }
                return programDataDir;
            }
        }

        #endregion Variables

        #region Constructor
        /// <summary>
        /// Subscribes the progress handler once per instance. Progress&lt;T&gt; captures the
        /// synchronization context current when the field is created and raises ProgressChanged on
        /// it, or on the thread pool if there is none.
        /// </summary>
        public ShimLayerRunDiagnostics(IPluginResolver pluginResolver, IShimLayerEnumeration shimLayerEnumeration) 
        {
            PluginResolver = pluginResolver;
            ShimLayerEnumeration = shimLayerEnumeration;
            CallDiagProgressEvent();
        }
        #endregion Constructor

        #region IShimLayerRunDiagnostics

        /// <summary>
        /// Called to run the script for diagnostics
        /// </summary>
        /// <exception cref="ShimException"></exception>
        public async Task<string> RunScriptAsync(List<ScriptConfigArgument> args,
            IProgress<DiagnosticProgress> progress, DiagnosisArgs clientDetail, bool testModeON, CancellationToken cancellationToken)
        {
            ShimLayerHelper.ValidateDiagnosticSdkStatus();

            bool isExceptionOccurred = false;
            var argsJson = JsonSerializer.Serialize(args);
            // Key into the shared task list, so runs are limited per client app id and not per
            // instance.
            var executionId = nameof(RunScriptAsync) + ShimLayerHelper.ClientAppId;

            // Built by hand for the log line below only.
            string clientdetails = "{\"AppProcessId\":" + clientDetail.AppProcessId + ",\"AppParentHWND\":" + clientDetail.AppParentHWND + ",\"AppLangToken\":\"" + clientDetail.AppLangToken + "\"}";
            _logger.Info($"RunScriptAsync : Diagnosis Initiated by ClientAppID : {ShimLayerHelper.ClientAppId} TestMode: {testModeON} Client: {clientdetails} Args: {argsJson}");

            // Checked after logging; a null list is logged as the JSON "null".
            if (args == null || args.Count == 0)
            {
                throw new ShimException($"{nameof(ScriptConfigArgument)} is either null or empty", ShimErrorCode.InvalidScriptConfiguration);
            }

            lock (ShimLayerHelper._tasksCreateLock)
            {
                // One run per client app id at a time; a second call with the same id fails with
                // ProcessAlreadyRunning before any shared state is replaced or cleared, and
                // before the finally below, which releases the running run.
                if (ShimLayerHelper._taskList.ContainsKey(executionId))
                {
                    string message = $"{nameof(RunScriptAsync)} for the AppId : '{ShimLayerHelper.ClientAppId}'  and SCRIPT : '{argsJson}'  => Already Processing";
                    _logger.Error(message);
                    throw new ShimException(message, ShimErrorCode.ProcessAlreadyRunning);
                }
                // Stores the caller's token under this id; the finally block removes it.
                ShimLayerHelper._taskList.Add(executionId, cancellationToken);
            }

            // Every caller shares one static progress holder, so it is set only once this run
            // holds the execution id.
            diagProgress.DiagSend = progress;

            diagProgress.DiagProgress = new DiagnosticProgress() { DevicesRunning = new List<DeviceUnderTest>(), DevicesCompleted = new List<DeviceResults>() };
            // This timer starts at once (due time 0) and is disposed right after, so it can fire
            // at most once, with the freshly emptied progress.
            Timer timerDiagnosis = new Timer(TimerCallbackDiag, diagProgress, 0, DiagTimerConfig);
            await timerDiagnosis.DisposeAsync();

            try
            {
                // Resets shared results, counters and the update queue only after this run owns
                // the execution id.
                ClearProgressData();
                // The registration only logs; cancellation reaches the scripts through the token
                // passed down.
                using var cancellationRegistration = cancellationToken.Register(() =>
                {
                    _logger.Info($"Canceled script {argsJson}");
                });

                // Periodic timer for the whole run; each 30-second tick may nudge a stalled
                // percent.
                timerDiagnosis = new Timer(TimerCallbackDiag, diagProgress, 0, DiagTimerConfig);

                // Every configuration is validated and its enumeration confirmed before any script
                // runs, so a bad later configuration stops the run before the first one starts.
                foreach (var arg in args)
                {
                    // Also fills arg.Config, which IsEnumerationCompleted, SetCurrentScriptData
                    // and RunScriptConfigAsync all need.
                    ValidateScriptConfig(arg, ProgramDataDir);
                    if (!ShimLayerEnumeration.IsEnumerationCompleted(arg.Config))
                    {
                        var errorMessage = $"Unable to run {argsJson}. Please run enumeration'.";
                        _logger.Error(errorMessage);
                        throw new ShimException(errorMessage, ShimErrorCode.EnumerationDataNotAvailableException);
                    }
                }

                SetCurrentScriptData(args, testModeON);

                // Configurations run one after another; each finishes all its script groups first.
                foreach (var configArg in args)
                {
                    await RunScriptConfigAsync(configArg, clientDetail, cancellationToken);
                }

                // Dispose does not wait for a running tick, which may be blocked on the progress
                // lock that the 100% report holds until the event below is set.
                timerDiagnosis.Dispose();
            }
            catch (ShimException)
            {
                // ShimExceptions reach the caller with isExceptionOccurred still false, so the
                // finally block sends no failure report for them.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error, such as the AggregateException from a failed script group or a
                // cancelled Task.Run, is logged and reported through the final progress instead of
                // thrown.
                _logger.Error($"{nameof(RunScriptAsync)} : Error Occurred while running Diagnosis." + $"{ex.ToString()} ");
                isExceptionOccurred = true;
            }
            finally
            {
                // Sends a Cancelled or Failed 100% report when the run faulted before reaching
                // 100%.
                CancelDiagAndExceptionReport(isExceptionOccurred, cancellationToken);

                lock (ShimLayerHelper._tasksCreateLock)
                {
                    ShimLayerHelper._taskList.Remove(executionId, out _);
                }

                timerDiagnosis.Dispose();
                // Releases Diag_ProgressChanged, which holds its 100% report until this point, so
                // the final report is never sent before the run has finished and disposed its
                // timer. A tick still running then finds 100% reported and returns.
                bool didSignal = _diagnosticTestsProgressUpdateSync.Set();
                _logger.Info($"{nameof(RunScriptAsync)} Completed. IsSignalled: {didSignal}");
            }
            // The result is always empty; outcomes are delivered only through progress.
            return string.Empty;
        }

        /// <summary>
        /// Every 30 seconds it reports progress. If the percent has not moved since the last tick
        /// and is below 90, it adds 1%. Example: a run stuck at 40 reports 40 on one tick, then 41
        /// and 42 on the next ticks, and stops climbing at 90. _lastDiagProgressPercent is per
        /// instance and is not reset between runs.
        /// </summary>
        private void TimerCallbackDiag(object indata)
        {
            lock (diagProgress)
            {
                // Nothing is reported until some test has started or finished.
                if ((diagProgress.DiagProgress.DevicesRunning.Count == 0) && (diagProgress.DiagProgress.DevicesCompleted.Count == 0))
                {
                    return;
                }

                if (diagProgress.DiagProgress.Progress == 100)
                {
                    _logger.Debug("TimerCallbackDiag:  Already reported 100%, but timer not disposed.");
                    return;
                }

                if ((diagProgress.DiagProgress.Progress == _lastDiagProgressPercent) && (diagProgress.DiagProgress.Progress < 90))
                {
                    diagProgress.DiagProgress.Progress += 1;
                    _logger.Debug($"TimerCallbackDiag: Updating manual progress update to {diagProgress.DiagProgress.Progress}%");
                }
                // Reports the live object, unlike Diag_ProgressChanged, which sends a clone.
                diagProgress.DiagSend.Report(diagProgress.DiagProgress);
                _lastDiagProgressPercent = diagProgress.DiagProgress.Progress;

            }
        }

        /// <summary>
        /// Counts the scripts across all configurations whose key matches a known diag script key,
        /// ignoring case. Example: two configurations with 3 and 2 scripts, of which 4 are known,
        /// give a total of 4 and derived progress.
        /// </summary>
        private static void SetCurrentScriptData(List<ScriptConfigArgument> scriptConfigArgs, bool isTestModeON)
        {
            // Static flag read by Diag_ProgressChanged to decide whether injected results replace
            // real ones.
            ErrorInjectionImpl._isTestModeON = isTestModeON;

            _totalDiagCount = scriptConfigArgs
                        .Where(arg => arg.Config != null)
                        .SelectMany(arg => arg.Config.ScriptGroups)
                        .SelectMany(scriptGroup => scriptGroup.Scripts)
                        .Count(configScript =>
                             ShimLayerHelper._diagTestData.Scripts.Any(
                                script => ShimLayerHelper.EqualsIgnoreCase(script.Key, configScript.Key)));

            // With more than one script, each script's own OverallProgress cannot stand for the
            // run, so completions are counted instead.
            _isDerivedScriptRunning = _totalDiagCount > 1;

            // Loaded after the flag is set.
            ErrorInjectionImpl.LoadErrorInjectionData();
        }

        /// <summary>
        /// Track the Progress Change event
        /// </summary>
        [ExcludeFromCodeCoverage]
        private void CallDiagProgressEvent()
        {
            // Each progress event queues its update and then handles one queued item. The enqueue
            // takes the same lock as the dequeue, so an event may handle an update other than its
            // own, but each queued update is dequeued exactly once.
            _diagProgressUpdateHandle.ProgressChanged += (sender, progressUpdate) =>
            {
                lock (diagProgress)
                {
                    ProgressUpdateQueue.Enqueue(progressUpdate);
                }
                Diag_ProgressChanged();
            };
        }

        /// <summary>
        ///  Updated the diag progress data
        ///  </summary>
        public static void Diag_ProgressChanged()
        {
            lock (diagProgress)
            {
                try
                {
                    // Dequeue throws on an empty queue, for example after ClearProgressData
                    // emptied it; the catch below logs the error.
                    ProgressUpdate? progressUpdate = ProgressUpdateQueue.Dequeue();
                    if (progressUpdate == null)
                    {
                        _logger.Error("Diag_ProgressChanged: Received NULL progress update");
                        return;
                    }

                    if (diagProgress.DiagProgress.Progress == 100)
                    {
                        _logger.Warning($"Diag_ProgressChanged Already reported 100% to SA. Ignoring the new progress update: {progressUpdate.OverallProgress}% {progressUpdate.DeviceId} {progressUpdate.TestKey} {progressUpdate.Progress}%");
                        return;
                    }

                    // In test mode, an injection entry whose key matches the test name, ignoring
                    // case, replaces the result, result key and status code.
                    if (ErrorInjectionImpl._isTestModeON && progressUpdate.TestName != null)
                    {
                        var test = ErrorInjectionImpl.errorInjectionData.FirstOrDefault(errInject => errInject.Key.Equals(progressUpdate.TestName, StringComparison.OrdinalIgnoreCase));
                        // With no match, FirstOrDefault yields a default pair whose Key is null.
                        if (test.Key != null)
                        {
                            progressUpdate.Result = (ResultType)test.Value.Result;
                            progressUpdate.ResultKey = Enum.GetName(test.Value.Result);
                            progressUpdate.StatusCode = test.Value.ErrorCode;
                        }
                    }

                    // Defaults let later code use .Value and compare strings without null checks;
                    // completion defaults to Result being Completed.
                    progressUpdate.Progress ??= 0;
                    progressUpdate.OverallProgress ??= 0;
                    progressUpdate.TestKey ??= string.Empty;
                    progressUpdate.DeviceId ??= string.Empty;
                    progressUpdate.IsDiagnosticCompleted ??= progressUpdate.Result == ResultType.Completed;

                    // With one script, progress follows the update's OverallProgress but never
                    // goes down.
                    if (!_isDerivedScriptRunning)
                    {
                        UpdateDiagProgressPercent(progressUpdate.OverallProgress.Value);
                    }

                    UpdateTestProgress(progressUpdate, diagProgress.DiagProgress);
                    UpdateStatusIfCompleted(progressUpdate, diagProgress.DiagProgress);

                    // The wait holds the progress lock, so timer ticks and other updates block
                    // until RunScriptAsync's finally sets the event.
                    if (diagProgress.DiagProgress.Progress == 100)
                    {
                        _logger.Info($"{nameof(RunScriptAsync)} : ProgressUpdate 100 percent Sleeping started.{Environment.CurrentManagedThreadId} ");
                        _diagnosticTestsProgressUpdateSync.WaitOne();
                    }
                    // Sending a clone keeps the reported snapshot unchanged by the removal below.
                    diagProgress.DiagSend.Report(diagProgress.DiagProgress.Clone());

                    // After the report shows them at 100, every running entry for this update's
                    // device is dropped once the update reaches 100.
                    diagProgress.DiagProgress.DevicesRunning.RemoveAll(test => progressUpdate.Progress.GetValueOrDefault() == 100 && test.DeviceItemId == progressUpdate.DeviceId);
                }
                catch (Exception ex)
                {
                    _logger.Error($"{nameof(Diag_ProgressChanged)}: Error occured: {ex}");
                }
            }
        }

        /// <summary>
        /// Finds the running entry by test key and device id, adds it if absent or refreshes it
        /// otherwise, and records a completed sub-test when the update reaches 100. Updates without
        /// a test key change nothing here.
        /// </summary>
        private static void UpdateTestProgress(ProgressUpdate progressUpdate, DiagnosticProgress diagProgress)
        {
            if (string.IsNullOrEmpty(progressUpdate.TestKey))
            {
                _logger.Debug($"{nameof(Diag_ProgressChanged)}: ProgressUpdate doesn't have TestKey set. {progressUpdate.DeviceId}");
                return;
            }

            DeviceUnderTest? test = diagProgress.DevicesRunning.Find(subTest => subTest.TestKey == progressUpdate.TestKey && subTest.DeviceItemId == progressUpdate.DeviceId);
            if (test == null)
            {
                DeviceUnderTest deviceUnderTest = new()
                {
                    Progress = progressUpdate.Progress.Value,
                    TestName = progressUpdate.TestName,
                    TestKey = progressUpdate.TestKey,
                    DeviceItemId = progressUpdate.DeviceId
                };
                diagProgress.DevicesRunning.Add(deviceUnderTest);
            }
            else
            {
                // Only progress and name can change here, since the lookup already matched the key
                // and device.
                test.Progress = progressUpdate.Progress.Value;
                test.TestName = progressUpdate.TestName;
                test.TestKey = progressUpdate.TestKey;
                test.DeviceItemId = progressUpdate.DeviceId;
            }

            if (progressUpdate.Progress.GetValueOrDefault() == 100)
            {
                OnSubTestCompleted(progressUpdate);
            }
        }

        /// <summary>
        /// Adds or overwrites the completed result for the device, test and REKey, so a repeated
        /// 100% for the same key keeps the last values. A missing start time becomes
        /// DateTime.MinValue and a missing duration becomes zero.
        /// </summary>
        private static void OnSubTestCompleted(ProgressUpdate progressUpdate)
        {
            string key = $"{progressUpdate.DeviceId},{progressUpdate.TestKey},{progressUpdate.REKey}";
            Result result = ConvertType(progressUpdate.Result);
            if (_completedSubTests.TryGetValue(key, out var prevTest))
            {
                prevTest.CustomerErrorCode = progressUpdate.StatusCode;
                prevTest.REKey = progressUpdate.REKey;
                prevTest.Result = result;
                prevTest.Duration = progressUpdate.Duration != null ? progressUpdate.Duration.ToTimeSpan() : TimeSpan.Zero;
                prevTest.StartTime = progressUpdate.StartTime != null ? progressUpdate.StartTime.ToDateTime() : DateTime.MinValue;
            }
            else
            {
                TestResult testResult = new TestResult()
                {
                    TestName = progressUpdate.TestName,
                    TestKey = progressUpdate.TestKey,
                    CustomerErrorCode = progressUpdate.StatusCode,
                    REKey = progressUpdate.REKey,
                    StartTime = progressUpdate.StartTime != null ? progressUpdate.StartTime.ToDateTime() : DateTime.MinValue,
                    Duration = progressUpdate.Duration != null ? progressUpdate.Duration.ToTimeSpan() : TimeSpan.Zero,
                    Result = result,
                };
                _completedSubTests.Add(key, testResult);
            }
        }

        /// <summary>
        /// Turns every stored sub-test with the status key, from any device, into its own
        /// DeviceResults. The device id is the first comma part of its key, and matching running
        /// entries are removed. The keys are returned so the caller can delete them after
        /// enumeration ends.
        /// </summary>
        private static void OnStatusDiagnosticCompleted(string statusDiagTestKey, List<DeviceResults> completedDevices, List<string> completedTestKeys)
        {
            var statusTests = _completedSubTests.Where(test => test.Value.TestKey == statusDiagTestKey);
            foreach (var statusTest in statusTests)
            {
                var split = statusTest.Key.Split(",", StringSplitOptions.RemoveEmptyEntries);
                var deviceId = split[0]; 
                    
                completedDevices.Add(new DeviceResults { DeviceItemID = deviceId, Tests = new List<TestResult> { statusTest.Value } });
                diagProgress.DiagProgress.DevicesRunning.RemoveAll(test => test.TestKey == statusDiagTestKey && test.DeviceItemId == deviceId);
                completedTestKeys.Add(statusTest.Key);
            }

            // A result with either of these two device ids is moved to the front of the completed
            // list.
            var statusDevice = completedDevices.FirstOrDefault(dev => dev.DeviceItemID == "PCIExpress_0" || dev.DeviceItemID == "UsbStatus_0");
            if (statusDevice != null)
            {
                completedDevices.Remove(statusDevice);
                completedDevices.Insert(0, statusDevice);
            }
        }

        private static Result ConvertType(ResultType resultType)
        {
            // Maps InvalidResult to the project's InvalidResult; every other value is cast by its
            // number, which the two enums share.
            return resultType == ResultType.InvalidResult ? Result.InvalidResult : (Result)resultType;
        }

        /// <summary>
        /// Runs only for updates marked completed. A status test gathers its results across
        /// devices. Any other test builds one DeviceResults for the update's device holding all of
        /// that device's stored sub-tests. Then it appends the results, consolidates them, advances
        /// the percent and refreshes the script summary.
        /// </summary>
        private static void UpdateStatusIfCompleted(ProgressUpdate progressUpdate, DiagnosticProgress diagProgress)
        {
            if(progressUpdate.IsDiagnosticCompleted != true)
            {
                return;
            }

            List<DeviceResults> completedDevices = new List<DeviceResults>();
            List<string> completedTestKeys = new List<string>();

            if (progressUpdate.TestKey is PciStatusDiagTestKey or USBStatusDiagTestKey)
            {
                OnStatusDiagnosticCompleted(progressUpdate.TestKey, completedDevices, completedTestKeys);
            }
            else
            {
                // The device starts with the update's result; UpdateTestResult replaces it when
                // the device has sub-tests.
                completedDevices.Add(new DeviceResults { DeviceItemID = progressUpdate.DeviceId, Result = ConvertType(progressUpdate.Result), Tests = new List<TestResult>() });
                foreach (var subTest in _completedSubTests)
                {
                    // Device ids are compared to the key prefix case-sensitively, though the
                    // dictionary itself ignores case.
                    var split = subTest.Key.Split(",");
                    var deviceId = split[0];
                    if (deviceId == progressUpdate.DeviceId)
                    {
                        completedDevices[0].Tests.Add(subTest.Value);
                        diagProgress.DevicesRunning.RemoveAll(test => test.TestKey == subTest.Value.TestKey && test.DeviceItemId == deviceId);
                        completedTestKeys.Add(subTest.Key);
                    }
                }
            }

            // Keys are removed after the loop, since changing a Dictionary while enumerating it
            // throws.
            foreach (var key in completedTestKeys)
            {
                _completedSubTests.Remove(key);
            }
            diagProgress.DevicesCompleted.AddRange(completedDevices);

            UpdateTestResult(completedDevices);
            // Value cannot be null here, because Diag_ProgressChanged defaulted it to 0.
            UpdateOverallProgress(progressUpdate.OverallProgress.Value, progressUpdate.TestKey);
            UpdateOverallScriptDetail(diagProgress);
        }

        /// <summary>
        /// With derived progress, only completions that carry OverallProgress 100 are counted, and
        /// the percent is completed/total truncated. Example: 2 of 3 gives 66. The total is at
        /// least 2 on that path, so there is no division by zero. Otherwise the update's own
        /// percent is used.
        /// </summary>
        private static void UpdateOverallProgress(int overallProgress, string diagnosticType = "")
        {
            if (_isDerivedScriptRunning)
            {
                if (overallProgress == 100)
                    _completedDiagCount += 1;
                UpdateDiagProgressPercent((int)((_completedDiagCount * 1d / _totalDiagCount) * 100));
                _logger.Info($"Diag_ProgressChanged:  completed ProgressUpdate for {diagnosticType}. Status: {_completedDiagCount} of {_totalDiagCount}");
            }
            else
            {
                UpdateDiagProgressPercent(overallProgress);
            }
        }

        /// <summary>
        /// Devices without sub-tests keep the result taken from the update.
        /// </summary>
        private static void UpdateTestResult(List<DeviceResults> completedDevices)
        {
            foreach (var device in completedDevices.Where(device => device != null && device.Tests.Count > 0))
            {
                device.Result = GetConsolidatedTestResult(device.Tests.Select(test => test.Result));
            }
        }

        /// <summary>
        /// Recomputes the script result from all completed devices, with Cancelled and Failed
        /// sticky, e.g. Passed and Warning consolidate to Warning. Start time is the earliest
        /// sub-test start, and duration runs from then to now. Once progress reaches 100, the
        /// running list is cleared.
        /// </summary>
        private static void UpdateOverallScriptDetail(DiagnosticProgress diagProgress)
        {
            if (diagProgress.DevicesCompleted.Count == 0)
            {
                return;
            }
            
            // Once Cancelled, the script result is never changed here.
            if (scriptResult.Result != Result.Cancelled)
            {
                if (diagProgress.DevicesCompleted.Any(device => device.Result == Result.Cancelled))
                {
                    scriptResult.Result = Result.Cancelled;
                    IsScriptCancelled = true;
                }
                else if (IsScriptCancelled || scriptResult.Result != Result.Failed)
                {
                    // A Failed device sets Failed and its flag; with neither flag set, the result
                    // is consolidated from every device result.
                    if (!IsScriptCancelled && diagProgress.DevicesCompleted.Any(device => device.Result == Result.Failed))
                    {
                        scriptResult.Result = Result.Failed;
                        IsScriptFailed = true;
                    }
                    else if (!IsScriptCancelled && !IsScriptFailed)
                    {
                        scriptResult.Result = GetConsolidatedTestResult(diagProgress.DevicesCompleted.Select(device => device.Result));
                    }
                }
            }

            if (diagProgress.DevicesCompleted.SelectMany(device => device.Tests).Any())
            {
                scriptResult.StartTime = diagProgress.DevicesCompleted.SelectMany(device => device.Tests).Select(subTest => subTest.StartTime).Min();
            }

            // With no start time, timing starts now and the duration stays as it was.
            if (scriptResult.StartTime == default)
            {
                scriptResult.StartTime = DateTime.UtcNow;
            }
            else
            {
                scriptResult.Duration = DateTime.UtcNow - scriptResult.StartTime;
            }
            
            diagProgress.Script = scriptResult;

            if (diagProgress.Progress == 100)
                diagProgress.DevicesRunning.Clear();

        }

        /// <summary>
        /// Resets everything a run accumulates; _isDerivedScriptRunning is left for
        /// SetCurrentScriptData to set before scripts run.
        /// </summary>
        private static void ClearProgressData()
        {
            diagProgress.DiagProgress.DevicesRunning.Clear();
            _completedSubTests.Clear();
            diagProgress.DiagProgress.DevicesCompleted.Clear();
            scriptResult.Duration = TimeSpan.Zero;
            scriptResult.StartTime = DateTime.UtcNow;
            scriptResult.Result = Result.Passed;
            diagProgress.DiagProgress.Script = null;
            diagProgress.DiagProgress.Progress = 0;
            IsScriptFailed = false;
            IsScriptCancelled = false;
            _completedDiagCount = 0;
            _totalDiagCount = -1;
            ProgressUpdateQueue.Clear();
        }

        /// <summary>
        /// Priority is Cancelled, then Failed, then Warning. If only Passed values remain, or the
        /// input is empty, the result is Passed; any other value gives Warning. Example: {Passed,
        /// Passed} gives Passed and {Passed, Failed} gives Failed.
        /// </summary>
        private static Result GetConsolidatedTestResult(IEnumerable<Result> testResults)
        {
            testResults = testResults.Distinct();
            if (testResults.Contains(Result.Cancelled))
                return Result.Cancelled;
            if (testResults.Contains(Result.Failed))
                return Result.Failed;
            if (testResults.Contains(Result.Warning))
                return Result.Warning;
            testResults = testResults.Where(result => result != Result.Passed);
            if (!testResults.Any())
                return Result.Passed;
            return Result.Warning;
        }

        /// <summary>
        /// Acts only when the run faulted and 100% was not yet reported. It marks the script
        /// Cancelled if the token was cancelled, else Failed, and forces 100%. It adds one result
        /// holding the pending sub-tests, or an empty one if nothing completed, under the last
        /// running device id (null if none). It then clears the running list and reports. Later
        /// updates and ticks then see 100% and stop.
        /// </summary>
        private static void CancelDiagAndExceptionReport(bool runScriptException, CancellationToken cancellationToken)
        {
            if (runScriptException && (diagProgress.DiagProgress.Progress != 100))
            {
                lock (diagProgress)
                {
                    scriptResult.Result = cancellationToken.IsCancellationRequested ? Result.Cancelled : Result.Failed;
                    diagProgress.DiagProgress.Progress = 100;

                    if (_completedSubTests.Count != 0 || (diagProgress.DiagProgress.DevicesCompleted.Count == 0))
                    {
                        diagProgress.DiagProgress.DevicesCompleted.Add(new DeviceResults()
                        {
                            DeviceItemID = diagProgress.DiagProgress.DevicesRunning?.LastOrDefault()?.DeviceItemId,
                            Result = scriptResult.Result,
                            Tests = new List<TestResult>(_completedSubTests.Values)
                        });
                    }

                    diagProgress.DiagProgress.DevicesRunning.Clear();

                    // ClearProgressData sets a start time, so this branch is reached only if it
                    // was left at default.
                    if (scriptResult.StartTime == default)
                    {
                        if (diagProgress.DiagProgress.DevicesCompleted.SelectMany(device => device.Tests).Any())
                        {
                            scriptResult.StartTime = diagProgress.DiagProgress.DevicesCompleted.SelectMany(device => device.Tests).Select(subTest => subTest.StartTime).Min();
                        }
                    }
                    scriptResult.Duration = DateTime.UtcNow - scriptResult.StartTime;
                    diagProgress.DiagProgress.Script = scriptResult;

                    diagProgress.DiagSend.Report(diagProgress.DiagProgress);
                }
            }
        }

        /// <summary>
        /// Keeps the larger value, so the percent never drops within a run. Example: 60 with a new
        /// value of 40 stays 60.
        /// </summary>
        private static void UpdateDiagProgressPercent(int newProgress)
        {
            var currentProgress = diagProgress.DiagProgress.Progress;
            diagProgress.DiagProgress.Progress = currentProgress > newProgress ? currentProgress : newProgress;
            _logger.Info($"UpdateDiagProgressPercent FinalProgress: {diagProgress.DiagProgress.Progress}");
        }

        /// <summary>
        /// Drains the client's result stream and logs each item id with a timestamp. A failure or
        /// cancellation while draining is logged, then after a blocking 1-second sleep it is
        /// reported as the final Cancelled or Failed progress. Nothing is rethrown, so the caller
        /// sees the script as finished.
        /// </summary>
        private static async Task CheckDiagResultAsync(IAsyncEnumerable<StampedDatatypeItem> itemList, CancellationToken cancellationToken)
        {
            try
            {
                StringBuilder logMessage = new StringBuilder();
                
                await foreach (StampedDatatypeItem item in itemList)
                {
                    logMessage.AppendLine($"{DateTime.Now.ToString("HH:mm:ss.ffff")} : {item.ItemId.ConvertToString()}{Environment.NewLine}");
                }
                _logger.Info($"RunScriptAsync : Completed diagnostics for devices: {logMessage}");
            }
            catch (Exception ex)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.Info($"RunScriptAsync Cancelled!");
                }
                else
                {
                    _logger.Error($"RunScriptAsync Exception occurred: {ex}");
                }
                Thread.Sleep(1000);
                CancelDiagAndExceptionReport(true, cancellationToken);
            }
        }

        /// <summary>
        /// Requires a file name that resolves inside the script folder, plus an existing config
        /// file and hash file. The file's hash must match its entry, ignoring case. The XML must
        /// deserialize into a ScriptConfig with at least one script, and Name falls back to Key.
        /// Other errors become InvalidScriptConfiguration.
        /// </summary>
        private static void ValidateScriptConfig(ScriptConfigArgument arg, string programDataDir)
        {
            try
            {
                string scriptDir = FolderPath.GetFolderPath(EFeaurePath.ClientScript, programDataDir);

                if (string.IsNullOrWhiteSpace(arg.FileName))
                {
                    throw new ShimException("FileName field is not set", ShimErrorCode.InvalidScriptFileName);
                }
                string configFile = Path.Combine(scriptDir, arg.FileName);
                string hashFileName = Path.Combine(scriptDir, HashValidationFileName);

                // The root ends with a separator so a sibling folder sharing the prefix does not
                // pass. Example: with folder "Scripts", "../Other/a.xml" resolves outside and is
                // rejected.
                string scriptRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(scriptDir) ? "." : scriptDir)) + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(configFile).StartsWith(scriptRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ShimException("Script config file '" + arg.FileName + "' is outside the script folder", ShimErrorCode.InvalidScriptFileName);
                }

                if (!File.Exists(configFile))
                {
                    throw new ShimException("Script config file '" + configFile + "' NOT found", ShimErrorCode.InvalidScriptConfiguration);
                }

                if (!File.Exists(hashFileName))
                {
                    throw new ShimException(HashValidationFileName + " file NOT found", ShimErrorCode.InvalidScriptConfiguration);
                }

                string scriptFileHash = HashUtility.GetHashFromFile(configFile);

                var text = File.ReadAllText(hashFileName);
                // The first entry whose file name matches, ignoring case, is used; no entry means
                // validation fails.
                var script = JsonSerializer.Deserialize<List<ScriptFileHash>>(text)?.FirstOrDefault(scriptHash => string.Equals(scriptHash.FileName, arg.FileName, StringComparison.OrdinalIgnoreCase));
                if (script == null || !string.Equals(scriptFileHash, script.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ShimException("Hash validation Failed for " + arg.FileName, ShimErrorCode.InvalidScriptConfiguration);
                }

                XmlSerializer ser = new XmlSerializer(typeof(ScriptConfig));
                // Reads the same file whose hash was checked above.
                using (Stream stream = new FileStream(configFile, FileMode.Open))
                {
                    arg.Config = (ScriptConfig)ser.Deserialize(stream);

                    if (arg.Config == null)
                    {
                        throw new ShimException("Invalid script configuration for " + configFile + ".", ShimErrorCode.InvalidScriptStructure);
                    }

                    if (arg.Config.ScriptGroups.Count == 0 || arg.Config.ScriptGroups.All(group => group.Scripts.Count == 0))
                    {
                        throw new ShimException("Invalid Or No Scripts found in " + configFile + ".", ShimErrorCode.InvalidOrNoScripts);
                    }

                    arg.Config.Name ??= arg.Config.Key;
                }
            }
            catch (ShimException ex)
            {
                _logger.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occured while processing ValidateScriptConfig: {ex}");
                throw new ShimException("Exception occured while processing ValidateScriptConfig", ShimErrorCode.InvalidScriptConfiguration);
            }
        }

        /// <summary>
        /// Runs script groups in order. Each group's sequential and parallel tasks both finish
        /// before their collected errors, other than cancellations, are thrown together, which
        /// stops the remaining groups.
        /// </summary>
        private async Task RunScriptConfigAsync(ScriptConfigArgument configArg, DiagnosisArgs clientDetail, CancellationToken cancellationToken)
        {
            foreach (var scriptGroup in configArg.Config.ScriptGroups)
            {
                var diagTypes = ShimLayerEnumeration.GetDiagTypesFromScriptGroup(scriptGroup, clientDetail);

                ConcurrentBag<Exception> exceptions = new ConcurrentBag<Exception>();
                // If the token is already cancelled, Task.Run yields a cancelled task and WhenAll
                // throws, which RunScriptAsync catches as a general error.
                var interactiveTask = Task.Run(async () =>
                {
                    await RunInteractiveTaskAsync(configArg, diagTypes, scriptGroup, exceptions, cancellationToken);
                }, cancellationToken);

                var nonInteractiveTask = Task.Run(async () =>
                {
                    await RunNonInteractiveTaskAsync(configArg, diagTypes, scriptGroup, exceptions, cancellationToken);
                }, cancellationToken);

                await Task.WhenAll(interactiveTask, nonInteractiveTask);
                var exceptionsList = exceptions.Where(exception => exception != null && exception is not OperationCanceledException);
                if (exceptionsList.Any())
                {
                    throw new AggregateException(exceptionsList);
                }
            }
        }

        /// <summary>
        /// Runs, one at a time, every interactive diag and every diag of a group not marked
        /// parallel. It waits 1 second before each interactive one and 100 ms before others; the
        /// delay throws once cancelled, ending the loop.
        /// </summary>
        private async Task RunInteractiveTaskAsync(ScriptConfigArgument configArg, List<(string scriptGuid, Type diagResultType, ScriptData scriptData)> diagTypes, ScriptGroup scriptGroup, ConcurrentBag<Exception> exceptions, CancellationToken cancellationToken)
        {
            foreach (var diagInfo in diagTypes.Where(diag => diag.scriptData.Argument.IsInteractive || !scriptGroup.ShouldRunParallel))
            {
                await Task.Delay(diagInfo.scriptData.Argument.IsInteractive ? 1000 : 100, cancellationToken);
                Exception exception = await RunScriptConfigInternalAsync(configArg.Config.Key, diagInfo.diagResultType, diagInfo.scriptData, configArg.ItemIDs, cancellationToken);
                if (exception != null)
                {
                    exceptions.Add(exception);
                }
            }
        }

        /// <summary>
        /// Takes exactly the diags the sequential task skips, so each diag runs once, with up to 5
        /// at a time.
        /// </summary>
        private async Task RunNonInteractiveTaskAsync(ScriptConfigArgument configArg, List<(string scriptGuid, Type diagResultType, ScriptData scriptData)> diagTypes, ScriptGroup scriptGroup, ConcurrentBag<Exception> exceptions, CancellationToken cancellationToken)
        {
            int maxParallelTasks = 5;
            await Parallel.ForEachAsync(diagTypes.Where(diag => !diag.scriptData.Argument.IsInteractive && scriptGroup.ShouldRunParallel), new ParallelOptions()
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = maxParallelTasks
            }, async (nonInteractiveDiag, cancellation) => {
                // The outer token is passed, not the loop's own token.
                Exception exception = await RunScriptConfigInternalAsync(configArg.Config.Key, nonInteractiveDiag.diagResultType, nonInteractiveDiag.scriptData, configArg.ItemIDs, cancellationToken);
                if (exception != null)
                {
                    exceptions.Add(exception);
                }
            });
        }

        /// <summary>
        /// Returns null on success, on cancellation, or when cancellation was already requested;
        /// returns any other exception so the caller can collect it. No timeout is applied.
        /// </summary>
        private async Task<Exception> RunScriptConfigInternalAsync(string scriptConfigKey, Type diagResultType, ScriptData scriptData, List<string> itemIDs, CancellationToken cancellationToken)
        {
            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }
                _logger.Info($"RunScriptConfigAsync Starting {scriptData.Key}");

                // Item ids go only to the script whose key equals the configuration key, with
                // nulls made empty. Example: ids [a, null] become [a, ""]; every other script gets
                // an empty list.
                var scriptItemIds = string.Equals(scriptConfigKey, scriptData.Key, StringComparison.OrdinalIgnoreCase)
                    ? itemIDs?.Select(itemId => itemId ?? string.Empty).ToList() ?? new List<string>()
                    : new List<string>();

                // The client reports through _diagProgressUpdateHandle, which feeds the
                // ProgressChanged handler and the shared queue.
                await CheckDiagResultAsync(ShimLayerHelper._diagnosticClient.RunDiagnosticAsync(
                        diagResultType,
                        scriptItemIds,
                        scriptData.Argument,
                        TimeSpan.MaxValue,
                        _diagProgressUpdateHandle, cancellationToken),
                    cancellationToken);

            }
            catch (OperationCanceledException)
            {
                _logger.Info($"RunScriptConfigAsync {scriptData.Key} got cancelled.");
            }
            catch (Exception ex)
            {
                _logger.Error($"RunScriptConfigAsync Error occurred for {scriptData.Key} : {ex}");
                return ex;
            }
            return null;
        }
        
        #endregion IShimLayerRunDiagnostics
    }
}
