/*
 * Collects application crash events from the instrumentation client and turns them into
 * AppCrashDetail records for a calling client app. GetAppCrashInfoAsync registers a per-client key
 * in ShimLayerHelper._taskList under _tasksCreateLock to refuse a concurrent call from the same
 * client. It then clears the shared ShimLayerHelper._enumDataSA buffer and calls
 * EnumerateRequiredType. That method starts EnumerateCurrDiscreteDataTypeAsync on a pool thread
 * and blocks on a CountdownEvent until it signals. The async method drains a collection stream,
 * then retrieves items from the start time to now and passes each to ShimLayerHelper.CollateData,
 * or to CollateBiosIqData for BIOS IQ events. The key is removed in a finally block, and the
 * records are then read back from _enumDataSA and filtered by event time.
 */
using Torritix.SupportAssist.Client.Logger;
using Torritix.TechHub.Client.Instrumentation;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.SupportAssist.Client.ShimLayer
{
    /// <summary>
    /// Shim API’s to get App crash discretes for client apps.
    /// </summary>
    public class ShimLayerAppCrash : IShimLayerAppCrash
    {
        #region Variable
        /// <summary>
        /// Maps each requested DiscreteDataType to the instrumentation type that is collected and
        /// retrieved. A type with no entry makes the indexer in EnumerateRequiredType throw
        /// KeyNotFoundException. GetAppCrashInfoAsync only ever requests AppCrash.
        /// </summary>
        private readonly Dictionary<DiscreteDataType, Type> separateDataTypeList = new Dictionary<DiscreteDataType, Type>
        {
            { DiscreteDataType.Bsod, typeof(BsodEvent) },
            { DiscreteDataType.AppCrash, typeof(ApplicationCrashEvent) },
            { DiscreteDataType.BsodList, typeof(BsodEventList) },
            { DiscreteDataType.BiosIqEventData, typeof(BiosIqGenericEvent) }
        };

        private static readonly ILogger Logger = LogManager.GetLogger(typeof(ShimLayerAppCrash));
        #endregion

        #region Public Methods

        /// <inheritdoc/>
        public async Task<IEnumerable<AppCrashDetail>> GetAppCrashInfoAsync(DateTime startDateTime)
        {
            ShimLayerHelper.ValidateInstrumentationSdkStatus();
            // Awaiting an already completed task does not yield, so the method runs to its end
            // synchronously on the caller's thread, including the blocking wait in
            // EnumerateRequiredType.
            await Task.CompletedTask;
            Logger.Debug($"GetAppCrashInfoAsync : Get Application Crash Info Initiated by Client App ID '{ShimLayerHelper.ClientAppId}' StartTime {startDateTime} ");
            // A default token, which can never be cancelled; it is stored as the value for the
            // task key and passed down to RetrieveDataAsync.
            CancellationToken ct = new CancellationToken();
            string taskName = "AppCrashInfoAsync";
            // The key combines a fixed prefix with the client id, so two calls from the same
            // client collide while calls from different clients get different keys.
            taskName += ShimLayerHelper.ClientAppId;
            lock (ShimLayerHelper._tasksCreateLock)
            {
                // The add happens under the shared lock, so of two concurrent calls from one
                // client only the first registers. The second throws ProcessAlreadyRunning before
                // reaching the try block, which leaves the first call's key in place.
                if (!ShimLayerHelper._taskList.TryAdd(taskName, ct))
                {
                    taskName = "GetAppCrashInfoAsync for the AppId : \"" + ShimLayerHelper.ClientAppId + "\"" + "  => Already Processing";
                    throw new ShimException(taskName, ShimErrorCode.ProcessAlreadyRunning);
                }
            }
            // The shared result buffer is cleared only after the duplicate-call check, so a
            // rejected concurrent call never empties data that a running call is filling.
            ShimLayerHelper._enumDataSA.Clear();
            try
            {
                // The DateTime start is converted implicitly to DateTimeOffset here; a value whose
                // Kind is Unspecified is treated as local time.
                EnumerateRequiredType(DiscreteDataType.AppCrash, startDateTime, ct);
            }
            catch (Exception ex)
            {
                Logger.Error("GetAppCrashInfoAsync : Error occurred while processing Discrete Inventory records." + ex.ToString() + " ");
                // Every failure, including the ShimException rethrown from the enumeration, is
                // rewrapped with the DataCollectionException code and the inner message.
                throw new ShimException(ex.Message, ShimErrorCode.DataCollectionException);
            }
            finally
            {
                lock (ShimLayerHelper._tasksCreateLock)
                {
                    // taskName still holds the key here, because it is only rewritten on
                    // the path that throws before the try block.
                    ShimLayerHelper._taskList.Remove(taskName, out _);
                }
            }
            // An empty buffer gives an empty sequence rather than null.
            if (ShimLayerHelper._enumDataSA.Count == 0)
            {
                return Enumerable.Empty<AppCrashDetail>();
            }
            List<AppCrashDetail> list = new List<AppCrashDetail>();
            // Each buffered record contributes its property list; ToList takes a snapshot of them
            // before the loop starts.
            foreach (List<Property> property in ShimLayerHelper._enumDataSA.Select(item => item.Value.Properties).ToList())
            {
                // Severity may be null; GetAppCrashStatus maps that, and any text it does not
                // match, to Info.
                string status = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "Severity", null);
                // Quotes are stripped before parsing the timestamps. A missing EventTime,
                // AppTimeStamp or ModuleTimeStamp property gives DateTime.MinValue, so a record
                // without an event time falls before the start and is skipped.
                DateTime eventTime = Convert.ToDateTime(ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "EventTime", null)?.Replace("\"", string.Empty));
                // A value that is present but is not a valid date makes Convert.ToDateTime throw
                // FormatException. That happens outside the try block, so it reaches the caller
                // unwrapped.
                DateTime appTimeStamp = Convert.ToDateTime(ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "AppTimeStamp", null)?.Replace("\"", string.Empty));
                DateTime moduleTimeStamp = Convert.ToDateTime(ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "ModuleTimeStamp", null)?.Replace("\"", string.Empty));
                // The bound is inclusive: with a start of 10:00, an event stamped exactly 10:00 is
                // kept and one at 09:59 is dropped. AppTimeStamp and ModuleTimeStamp play no part
                // in the filter.
                if (eventTime >= startDateTime)
                {
                    // Each kept record becomes its own AppCrashDetail holding exactly one
                    // AppCrashEvent; records are not grouped by application.
                    list.Add(new AppCrashDetail()
                    {
                        Status = GetAppCrashStatus(status),
                        Events = new List<AppCrashEvent>()
                        {
                            new AppCrashEvent()
                            {
                                // The Name property fills both EventTitle and EventDetail.Name.
                                EventTime = eventTime,
                                EventTitle = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "Name", null),
                                EventDetail = new EventData()
                                {
                                    AppTimeStamp = appTimeStamp,
                                    AppVersion = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "AppVersion", null),
                                    ExceptionString = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "ExceptionString", null),
                                    Name = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "Name", null),
                                    ExceptionCode = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "ExceptionCode", null),
                                    FaultingModuleName = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "FaultingModuleName", null),
                                    FaultingProcessDescription = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "FaultingProcessDescription", null),
                                    FaultingProcessName = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "FaultingProcessName", null),
                                    FaultingProcessProductName = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "FaultingProcessProductName", null),
                                    FaultingProcessProductVersion = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "FaultingProcessProductVersion", null),
                                    FaultingProcessVersion = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "FaultingProcessVersion", null),
                                    FaultOffset = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "FaultOffset", null),
                                    ModuleName = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "ModuleName", null),
                                    ModuleTimeStamp = moduleTimeStamp,
                                    ModuleVersion = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "ModuleVersion", null),
                                    ProcessId = ShimLayerHelper.GetPropertyValueOrDefault<string>(property, "ProcessId", null)
                                }
                            }
                        }
                    });
                }
            }
            return list;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// This method enumerates required data type
        /// </summary>
        /// <param name="requiredType"></param>
        /// <param name="startDateTime"></param>
        /// <param name="cs"></param>
        public void EnumerateRequiredType(DiscreteDataType requiredType, DateTimeOffset startDateTime, CancellationToken cs)
        {
            // Starts at 1 to match the single Signal that EnumerateCurrDiscreteDataTypeAsync sends
            // from its finally block.
            var countdown = new CountdownEvent(1);
            using DataTypeAsync dataTypeAsync = new DataTypeAsync()
            {
                DataType = separateDataTypeList[requiredType],
                Countdown = countdown
            };
            // The async enumeration runs on a pool thread while this thread blocks on the
            // countdown. Its task is then awaited, so a ShimException thrown inside reaches this
            // caller.
            var enumeration = Task.Run(() => EnumerateCurrDiscreteDataTypeAsync(startDateTime, dataTypeAsync.DataType, dataTypeAsync.Countdown, cs));

            Logger.Debug($"Collating Data Initiated For -> TYPE : \"{dataTypeAsync.DataType}\"");
            // Passing true makes this block until the count reaches zero, that is, until the
            // enumeration has finished or failed.
            WaitForAllTaskCompletion(countdown, true);
            // GetResult rethrows the task's original exception rather than an AggregateException.
            // The task has already signalled by this point, so it is at or near completion.
            enumeration.GetAwaiter().GetResult();
        }

        /// <summary>
        /// This method used to enumerate current discrete data type
        /// </summary>
        /// <param name="startDateTime"></param>
        /// <param name="type"></param>
        /// <param name="sigEvent"></param>
        /// <param name="cs"></param>
        /// <returns></returns>
        private static async Task EnumerateCurrDiscreteDataTypeAsync(DateTimeOffset startDateTime, Type type, CountdownEvent sigEvent, CancellationToken cs)
        {
            try
            {
                // The collection stream is consumed to its end with its items discarded, and
                // retrieval does not begin until it has finished.
                await foreach (StampedCollectionDatatypeItem item in ShimLayerHelper._instrumentationClient.CollectDatatypeAsync(type, ItemId.All))
                {
                }
                // Retrieves items stamped between startDateTime and the current time, passing the
                // caller's token through.
                await foreach (StampedCollectionDatatypeItem item in ShimLayerHelper._instrumentationClient.RetrieveDataAsync(type, ItemId.All, startDateTime, DateTimeOffset.Now, cs))
                {
                    // Handling the BIOSIQ_Data seperately since its event data class is different from the other discrete events
                    if (type == typeof(BiosIqGenericEvent))
                    {
                        // A Value that is not a BiosIqGenericEvent makes this cast throw, and the
                        // catch below wraps that exception.
                        CollateBiosIqData(item.ItemId.ConvertToString(), (BiosIqGenericEvent)item.Value);
                    }
                    else
                    {
                        ShimLayerHelper.CollateData(type, item.Value, item.ItemId.ConvertToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Wrapping here gives every failure, including a failed cast or a collection
                // error, the DataCollectionException code and the data type in its message.
                throw new ShimException($"EnumerateCurrDiscreteDataTypeAsync : Exception raised While Collecting DataTypes Information\n{ex}\nType : {type}", ShimErrorCode.DataCollectionException);
            }
            finally
            {
                // Signalling in finally releases the thread blocked in WaitForAllTaskCompletion on
                // both success and failure. Without it, an exception would leave that thread
                // waiting forever.
                sigEvent.Signal();
                Logger.Info($"EnumerateCurrDiscreteDataTypeAsync - Collating Data completed for type :{type}");
            }
        }

        /// <summary>
        /// Collates the data type of generic event for BIOSIQ
        /// </summary>
        private static void CollateBiosIqData(string itemId, BiosIqGenericEvent biosIqProtoMessage)
        {
            if (biosIqProtoMessage == null)
            {
                Logger.Error($"CollateBiosIqData received invalid proto message.");
                return;
            }

            // A message without LogTime is skipped silently, unlike a null message, which is
            // logged.
            if (biosIqProtoMessage.LogTime == null)
            {
                return;
            }

            Logger.Debug($"CollateBiosIqData processing {itemId}");

            // The proto enum values are cast numerically to BiosIqEvent's enums, so a number with
            // no matching member is still stored as that number.
            BiosIqEvent data = new BiosIqEvent() { ItemId = itemId, EventName = biosIqProtoMessage.EventName, Type = (BiosIqEvent.EventType)biosIqProtoMessage.Type,
                ScenarioName = biosIqProtoMessage.ScenarioName, Source = biosIqProtoMessage.Source, Cat = (BiosIqEvent.CategoryType)biosIqProtoMessage.Cat, Priority = (BiosIqEvent.PriorityType)biosIqProtoMessage.Priority,
                LogTime = biosIqProtoMessage.LogTime.ToDateTime(), IsMfgTelemetry = biosIqProtoMessage.IsMfgTelemetry, ScenarioData = new List<ScenarioData>()
            };

            // Each ScenarioDataMap becomes one ScenarioData holding its own copied dictionary of
            // the map's key-value pairs.
            foreach (ScenarioDataMap map in biosIqProtoMessage.Data)
            {
                var scenarioData = new Dictionary<string, string>(map.DataMap.Select(map => new KeyValuePair<string, string>(map.Key, map.Value)));
                data.ScenarioData.Add(new ScenarioData() { Data = scenarioData });
            }

            // BIOS IQ events go to the shared ShimLayerHelper._biosIqEvents list, not to the
            // _enumDataSA buffer.
            ShimLayerHelper._biosIqEvents.Add(data);
        }

        /// <summary>
        /// Waits until all queued tasks have signalled completion
        /// </summary>
        /// <param name="totalEvents"></param>
        private static void WaitForAllTaskCompletion(CountdownEvent totalEvents, bool isWait)
        {
            // With isWait false this returns at once without waiting.
            if (isWait)
            {
                totalEvents.Wait();
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "Error" gives Error, while "error", null or any
        /// other text gives Info.
        /// </summary>
        private static AppCrashType GetAppCrashStatus(string status) => status switch
        {
            "Error" => AppCrashType.Error,
            "Warning" => AppCrashType.Warning,
            _ => AppCrashType.Info,
        };
        #endregion
    }
}
