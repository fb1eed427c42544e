namespace Torritix.SupportAssist.Client.ShimLayer
{
    /// <summary>
    /// Enum defining the common structure for all scripts as definde by Torritix standards both Diag and Pre Diag
    /// This is the public part enum - expectation is to use subset values from this enum across all scripts
    ///  In cases, where this summary  is not sufficient, an internal part of the result is specified as extension
    ///  Summary - Exit Codes, Internal - Test Exit Codes
    /// </summary>
    public enum Result
    {
        #region Generic Exit Codes

        /// <summary>
        /// Means the component/test passed successfully
        /// </summary>       
        Passed,
        /// <summary>
        /// Means the URA/UED executed with errors and the component/test failed
        /// </summary>        
        Failed,
        /// <summary>
        /// Means the test is cancelled while execution is in progress
        /// </summary>       
        Cancelled,
        /// <summary>
        /// Means expected to be set when  component test is not started yet and result is expected to be updated as test is performed.
        /// </summary>       
        Pending,
        /// <summary>
        /// Means current task is in progress
        /// </summary>     
        Running,
        /// <summary>
        /// Means the test is performed but encountered warnings which could be an unexpected value returned from TestX driver
        /// </summary>      
        Warning,
        /// <summary>
        /// Means the driver does not find the specified device
        /// </summary>      
        NoDevice,
        /// <summary>
        /// Means the test executed is tool does not have a valid license
        /// </summary>      
        LicenseAuthenticationFailed,
        /// <summary>
        /// Means the driver is unable to determine the status of the test
        /// </summary>      
        UnknownError,
        /// <summary>
        /// Means the driver is unable to start the test
        /// </summary>      
        TestNotStarted,
        /// <summary>
        /// Means the driver has thrown an exception        
        /// </summary>     
        InternalError,
        /// <summary>
        /// Means the driver is busy
        /// </summary>     
        DeviceBusy,
        /// <summary>
        /// Means the system does not have the required privilege
        /// </summary>      
        InsufficientPrivilege,
        /// <summary>
        /// Not supported by System/Operating system
        /// </summary>      
        NotSupported,
        /// <summary>
        /// Cannot run Test.
        /// </summary>      
        CannotRun,
        /// <summary>
        /// Bad parameters.
        /// </summary>      
        BadParams,
        /// <summary>
        /// No Media.
        /// </summary>      
        NoMedia,
        /// <summary>
        /// executable failed to start.
        /// </summary>      
        ExecFailed,
        /// <summary>
        /// Means there is an error while starting the application
        /// </summary>      
        ModuleFailedToStart,
        /// <summary>
        /// exceeded the user requested test time.
        /// </summary>      
        MaxTimeExceeded,
        /// <summary>
        /// Module test has got killed.
        /// </summary>      
        ExitedAbnormally,
        /// <summary>
        /// Wrong or Incorrect Media.
        /// </summary>      
        IncorrectMedia,
        /// <summary>
        /// No cable Detected from Client.
        /// </summary>      
        NoCable,
        /// <summary>
        /// Device is not connected.
        /// </summary>      
        NoConnection,
        /// <summary>
        /// Device is not having help URA and not able to verify.
        /// </summary>      
        DeviceNotTestable,
        /// <summary>
        /// Device is installed and configured but is disabled.
        /// </summary>      
        DeviceDisabled,
        /// <summary>
        /// device is misconfigured.
        /// </summary>      
        Misconfigured,
        /// <summary>
        /// Block by Operating System.
        /// </summary>      
        DeviceTestingBlocked,
        /// <summary>
        /// No tone detected in the phone line.
        /// </summary>      
        Nodialtone,
        /// <summary>
        /// Incorrect cables could result in no signals.
        /// </summary>      
        NoSignal,
        /// <summary>
        /// Weak signal in the line.
        /// </summary>      
        LowSignalStrength,
        /// <summary>
        /// Test conduction is unable to determine the test result.
        /// </summary>      
        Indeterminate,
        /// <summary>
        /// User or application has halted the execution of test.
        /// </summary>      
        Testinghalted,
        /// <summary>
        /// Artificially stopped the device.
        /// </summary>      
        DeviceAborted,
        /// <summary>
        /// Device not responding.
        /// </summary>      
        TimedOut,
        /// <summary>
        /// Invalid Result.
        /// </summary>        
        InvalidResult,
        #endregion
    }
}
