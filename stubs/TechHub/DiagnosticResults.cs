// Stand-in for the TechHub platform SDK: diagnostic types, results and progress.
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.DiagnosticResults
{
    /// <summary>Outcome of a test or of a whole diagnostic.</summary>
    public enum ResultType
    {
        Passed,
        Failed,
        Cancelled,
        Pending,
        Running,
        Warning,
        NoDevice,
        LicenseAuthenticationFailed,
        UnknownError,
        TestNotStarted,
        InternalError,
        DeviceBusy,
        InsufficientPrivilege,
        NotSupported,
        CannotRun,
        BadParams,
        NoMedia,
        ExecFailed,
        ModuleFailedToStart,
        MaxTimeExceeded,
        ExitedAbnormally,
        IncorrectMedia,
        NoCable,
        NoConnection,
        DeviceNotTestable,
        DeviceDisabled,
        Misconfigured,
        DeviceTestingBlocked,
        Nodialtone,
        NoSignal,
        LowSignalStrength,
        Indeterminate,
        Testinghalted,
        DeviceAborted,
        TimedOut,
        InvalidResult,
        Completed
    }

    public enum AudioDiagnosticType { Microphone, Speaker }

    public enum NetworkDiagnosticType { Ethernet, Wireless, Wwan }

    public enum StatusDiagnosticType { Pci, Usb }

    public enum CudaDiagnosticType { Quick, Extended }

    /// <summary>One progress report of a diagnostic run.</summary>
    public class ProgressUpdate
    {
        public ResultType Result { get; set; }
        public string ResultKey { get; set; }
        public string StatusCode { get; set; }
        public string TestKey { get; set; }
        public string TestName { get; set; }
        public string DeviceId { get; set; }
        public string REKey { get; set; }
        public int? Progress { get; set; }
        public int? OverallProgress { get; set; }
        public bool? IsDiagnosticCompleted { get; set; }
        public Timestamp StartTime { get; set; }
        public Duration Duration { get; set; }
    }

    /// <summary>An item that a diagnostic run has finished.</summary>
    public class StampedDatatypeItem
    {
        public ItemId ItemId { get; set; }
        public DateTimeOffset TimeStamp { get; set; }
    }
}
