/*
 * Gathers a device inventory, links diagnostic tests to the devices they apply to, and returns it
 * as one FullSysInfo. GetFullSysInfoAsync registers a per-app task key, clears the shared
 * ShimLayerHelper collections, enumerates and converts data, and attaches the converted devices
 * under the base SystemInformation device. GetFullSysMetaDataAsync then mirrors the converted tree
 * into _enumFullSysData and matches each commodity's tests to devices on parallel workers, writing
 * test indexes into ApplicableTest. FillFullSystemInformationData wraps that tree under the base
 * device, turns operating-system event nodes into alerts and moves the OperatingSystem node into a
 * separate software tree. All state passes through static ShimLayerHelper collections, so each
 * step depends on the ones before it.
 */
using System.Collections.Concurrent;
using Torritix.SupportAssist.Client.Logger;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
using System.Collections.Generic;

namespace Torritix.SupportAssist.Client.ShimLayer
{
    public class ShimLayerFullSysInfo : IShimLayerFullSysInfo
    {
        /// <summary>
        /// Enumeration service whose calls fill the ShimLayerHelper collections; the code checks
        /// _enumBaseDataSA right after the first call to decide whether collection worked.
        /// </summary>
        private readonly IShimLayerEnumeration _shimLayerEnumeration;
        /// <summary>
        /// One static logger shared by every instance.
        /// </summary>
        private static ILogger Logger = LogManager.GetLogger(typeof(ShimLayerFullSysInfo));

        public ShimLayerFullSysInfo(IShimLayerEnumeration shimLayerEnumeration)
        {
            _shimLayerEnumeration = shimLayerEnumeration;
        }
        /// <summary>
        /// Gets full system info
        /// </summary>
        /// <param name="force">will force the enumeration and do all needed work again while ignoring any previous work It has done</param>
        /// <param name="heartBeat">Client can get regular update on progress via this progress data</param>
        /// <param name="cancellationToken">Client can send cancellation token to stop this method execution gracefully</param>
        /// <returns></returns>
        public async Task<IEnumerable<FullSysInfo>> GetFullSysInfoAsync(bool force, IProgress<int> heartBeat, CancellationToken cancellationToken)
        {
            // Both checks run before the task key is registered, so if either throws there is no
            // entry in _taskList to remove.
            ShimLayerHelper.ValidateInstrumentationSdkStatus();
            ShimLayerHelper.ValidateDiagnosticSdkStatus();

            // The key is the method name joined with the client app id, so a second call from the
            // same app id is refused while the first is still running.
            string taskName = nameof(GetFullSysInfoAsync) + ShimLayerHelper.ClientAppId;
            // Stays null when the try block throws before the metadata step;
            // FillFullSystemInformationData and UpdateMissedDeviceTypes both accept a null list.
            List<TestInfo> testsToReturn = null;

            Logger.Info("GetFullSysInfoAsync : Enumeration Initiated By Client App ID => " + ShimLayerHelper.ClientAppId + " ");
            // The lock makes the contains check and the Add one atomic step, so two simultaneous
            // calls with the same key cannot both get through.
            lock (ShimLayerHelper._tasksCreateLock)
            {
                if (ShimLayerHelper._taskList.ContainsKey(taskName))
                {
                    string errorMessage = $"GetFullSysInfoAsync for the AppId : '{ShimLayerHelper.ClientAppId}'  => Already Processing";
                    Logger.Info(errorMessage);
                    // This throw sits outside the try/catch, so the caller receives it as a
                    // ShimException rather than having it logged and swallowed.
                    throw new ShimException(errorMessage, ShimErrorCode.ProcessAlreadyRunning);
                }
                else
                {
                    ShimLayerHelper._taskList.Add(taskName, cancellationToken);
                }
            }
          
            // Passed as state to the heartbeat timer callback; the counter starts at zero, and
            // HeartbeatSend is left unset when the caller passes no progress sink.
            ProgressData heartbeatdata = new ProgressData();
            if (heartBeat != null)
            {
                heartbeatdata.HeartbeatSend = heartBeat;
            }
            heartbeatdata.Counter = 0;

            //Clearing to ensure refresh
            ShimLayerHelper._enumDataSA.Clear();
            // Clearing happens before any enumeration, so no earlier run's results mix with this
            // one.
            ShimLayerHelper._enumBaseDataSA.Clear();
            ShimLayerHelper._enumFullSysInfoDataSA.Clear();
            // AddTestDataForFullSysInfo adds to this dictionary with Add, which throws on a key
            // that is already present, so it must start empty.
            ShimLayerHelper._enumFullSysData.Clear();

            // The registration only logs. Work actually stops through the token passed to the
            // enumeration calls, the parallel loop and the check after conversion. The using
            // disposes it when the method returns.
            using var cancellationRegistration = cancellationToken.Register(() =>
            {
                Logger.Warning("Cancellation requested during GetFullSysInfoAsync.");
            });
            // A due time of 0 makes the first heartbeat fire at once, then every
            // HeartBeatTimerConfig period until the timer is disposed in the finally block.
            var timer = new Timer(ShimLayerHelper.TimerCallback, heartbeatdata, 0, ShimLayerHelper.HeartBeatTimerConfig);


            IEnumerable<FullSysInfo> enumerables = null;
            try
            {
                //To get Base data (Device Level)
                _shimLayerEnumeration.EnumerateGenericDatatypes(force, new[] { typeof(Torritix.TechHub.Datatypes.SystemInformation) }, cancellationToken);
                // Later steps read _enumBaseDataSA.ElementAt(0), which would throw on an empty
                // collection. Returning here avoids that, and the finally block still removes the
                // task key and stops the timer.
                if (ShimLayerHelper._enumBaseDataSA.Count == 0)
                {
                    Logger.Error("GetFullSysInfoAsync Failed to collect SystemInformation.");
                    return Enumerable.Empty<FullSysInfo>();
                }
                //To get OS Information
                _shimLayerEnumeration.EnumerateGenericDatatypes(force, new[] { typeof(Torritix.TechHub.Datatypes.OperatingSystemInfo) }, cancellationToken);

                //for all the device other than System Information and OS Information that done by time bound
                _shimLayerEnumeration.EnmumerateOtherModules(force,true, cancellationToken);

                Logger.Debug("Collating All Devices Data -> Done");

                // Enumerates PciSubSystemInfo after the other modules and before conversion
                // starts.
                _shimLayerEnumeration.EnumerateGenericDatatypes(force, new[] { typeof(Torritix.TechHub.Datatypes.PciSubSystemInfo) }, cancellationToken);

                Logger.Info("InitiateConversion : Coversion Initiated  : No of Items => " + ShimLayerHelper._enumDataSA.Count + " ");

                // The conversion calls below fill _enumDataConverted, and every later step reads
                // it, so those calls must run first and the dictionary must start empty.
                ShimLayerHelper._enumDataConverted.Clear();
                ShimLayerHelper.ConvertSystemProperties();
                ShimLayerHelper.ConvertUnitDataType();
                //Logic Here To clear <None> item
                ShimLayerHelper.CheckAndCorrectDateTimeValue(ShimLayerHelper._enumBaseDataSA.ElementAt(0).Value.Properties?.Where(item => item.DataType == PropertyType.DateTime));
                // The base device is cleaned up and retyped by itself first, since it is not one
                // of the converted entries handled below.
                ShimLayerHelper.RemoveProperties(ShimLayerHelper._enumBaseDataSA.ElementAt(0).Value);
                ShimLayerHelper.UpdateDeviceTypesByCapability(ShimLayerHelper._enumBaseDataSA.ElementAt(0).Value);
                ShimLayerHelper.UpdateDeviceTypesByName(ShimLayerHelper._enumBaseDataSA.ElementAt(0).Value);

                // ToList takes a snapshot of the pairs, so the helpers can change entries without
                // breaking enumeration; entries with a null value are skipped.
                ShimLayerHelper._enumDataConverted.Where(device => device.Value != null).ToList().ForEach(device => ShimLayerHelper.RemoveProperties(device.Value));
                ShimLayerHelper._enumDataConverted.Where(device => device.Value != null).ToList().ForEach(device => ShimLayerHelper.UpdateDeviceTypesByCapability(device.Value));
                ShimLayerHelper._enumDataConverted.Where(device => device.Value != null).ToList().ForEach(device => ShimLayerHelper.UpdateDeviceTypesByName(device.Value));

                // Makes the base device the root of the converted tree. The list holds the same
                // EnumerationData objects as _enumDataConverted, so later in-place edits show
                // through both.
                ShimLayerHelper._enumBaseDataSA.ElementAt(0).Value.Devices = ShimLayerHelper._enumDataConverted.Select(item => item.Value).ToList();

                // Rewrites power-plan properties in place, before the metadata step copies
                // properties into the full-system tree.
                HandlePowerPlan();

                Logger.Info("InitiateConversion: Conversion Successful  : No Of Items => " + ShimLayerHelper._enumDataConverted.Count + " ");

                // Cancellation is checked here only. Returning empty also skips the metadata step
                // and the final assembly; the finally block still runs.
                if (cancellationToken.IsCancellationRequested)
                {
                    return Enumerable.Empty<FullSysInfo>();
                }

                // Builds the _enumFullSysData tree, then fills in test associations. The returned
                // list becomes TestsDetails of the result.
                testsToReturn = await GetFullSysMetaDataAsync(cancellationToken);
            }
            catch (Exception exception)
            {
                // Any failure is logged and swallowed, including an OperationCanceledException
                // from the parallel loop. The method then continues and builds a result from
                // whatever _enumFullSysData already holds.
                Logger.Error($"EnumerateDevicesAsync : Error Occurred :{exception} ");
            }
            finally
            {
                // Runs on every exit from the try block, so the same app id can start a new run
                // afterwards.
                lock (ShimLayerHelper._tasksCreateLock)
                {
                    ShimLayerHelper._taskList.Remove(taskName, out _);
                }

                // Awaiting disposal stops the heartbeat before the result is assembled and
                // returned.
                await timer.DisposeAsync();
            }

            // _enumFullSysData gets entries only from the first step of GetFullSysMetaDataAsync. A
            // failure after that step still returns the tree, with tests null or partly linked.
            if (ShimLayerHelper._enumFullSysData.Count > 0)
            {
                enumerables = FillFullSystemInformationData(testsToReturn);
            }
            else
            {
                enumerables = Enumerable.Empty<FullSysInfo>();
            }

            return enumerables;
        }

        /// <summary>
        /// Method To get the Location of the Commodity and Associate their test to their enumerated data
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private static async Task<List<TestInfo>> GetFullSysMetaDataAsync(CancellationToken cancellationToken)
        {
            // Fetches diagnostic metadata and links tests to the full-system tree; runs only after
            // conversion has filled _enumDataConverted.
            Logger.Info("GetFullSysMetaDataAsync : Get the Meta Data from Diagnostic Manager");
            // A concurrent bag because the parallel workers below all add to it.
            var testsToReturn = new ConcurrentBag<TestInfo>();
            // Must run before the parallel loop, because the workers walk _enumFullSysData to link
            // tests to devices.
            AddTestDataForFullSysInfo(ShimLayerHelper._enumDataConverted);
            var diagMetadataList = new List<Torritix.TechHub.Metadata.IDiagnosticDatatypeMetadata>();
            // One list of item IDs per commodity type, shared by all workers; metadata items with
            // the same commodity type share one list.
            var itemIDs = new ConcurrentDictionary<Torritix.TechHub.Sdk.Metadata.CommodityType, List<string>>();
            // The async stream is read to the end into a list first, so Parallel.ForEach can split
            // the work.
            await foreach (var datatypeMetadata in ShimLayerHelper._diagnosticClient.GetAllMetadataAsync(cancellationToken))
            {
                diagMetadataList.Add(datatypeMetadata);
            }

            // Distinct drops repeated metadata items under their default equality. With the token
            // in ParallelOptions, cancellation makes the loop throw, and the caller's catch
            // handles it.
            Parallel.ForEach(diagMetadataList.Distinct(), new ParallelOptions { MaxDegreeOfParallelism = ShimLayerHelper.MaxThreadsCount, CancellationToken = cancellationToken }, item =>
            {
                // A per-worker list for this commodity, which the association steps filter and
                // whose items they edit. The bag gets separate TestInfo objects with the same
                // values.
                List<TestInfo> test = new List<TestInfo>();

                // TryAdd does nothing if another worker already added the key, so the list created
                // here may not be the one used.
                itemIDs.TryAdd(item.CommodityType, new List<string>());

                // The async helper is blocked on inside the worker thread. itemIDs is read back
                // after this call, so the IDs used for matching come from it.
                ShimLayerHelper.CollectDiagItemIDsAsync(item.CommodityType, itemIDs, null, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();

                // Each supported diagnostic type becomes one test, named by the type's ToString
                // and tagged with the metadata description and its type GUID.
                foreach (var id in item.GetSupportedDiagnosticTypes())
                {
                    test.Add(new TestInfo()
                    {
                        Name = id.ToString(),
                        IsInteractive = item.GetDiagnosticInteractionLevel(id),
                        Description = item.Description,
                        Guid = item.DiagnosticTypeType.GUID
                    });
                    // A second, separate object goes into the bag. AddDeviceTypeToTestData keeps
                    // the two in step by name.
                    testsToReturn.Add(new TestInfo()
                    {
                        Name = id.ToString(),
                        IsInteractive = item.GetDiagnosticInteractionLevel(id),
                        Description = item.Description,
                        Guid = item.DiagnosticTypeType.GUID
                    });
                }

                if (itemIDs.TryGetValue(item.CommodityType, out List<string> itemIDList))
                {
                    // Each worker walks the whole tree, so workers for different commodities can
                    // reach the same device at the same time.
                    UpdateTestDataForFullSysInfo(ShimLayerHelper._enumFullSysData, test, itemIDList, testsToReturn);
                }
            });

            // CorrectDeviceType changes only the last element of this snapshot, and a
            // ConcurrentBag does not fix the order of its items.
            return CorrectDeviceType(testsToReturn.ToList());
        }

        /// <summary>
        /// Method To Add Test Data For Full Sys Info
        /// </summary>
        /// <param name="addTestData"></param>
        /// <returns></returns>
        private static void AddTestDataForFullSysInfo(Dictionary<string, EnumerationData> addTestData)
        {
            // Mirrors every converted device into a FullSysInfoData node keyed like the converted
            // dictionary.
            Logger.Info("AddTestDataForFullSysInfo : Full Sys Info - Add the Meta Data to Enumerated Data");
            foreach (var entity in addTestData)
            {
                // Properties come from CloneClassMembersList, not from the device's Properties
                // list.
                List<Property> props = new List<Property>(entity.Value.CloneClassMembersList());
                // Top-level nodes take the first base device's DeviceItemId as ParentIndex. When
                // no base data exists, a node uses its own DeviceItemId.
                ShimLayerHelper._enumFullSysData.Add(entity.Key, new FullSysInfoData()
                {
                    DeviceItemId = entity.Value.DeviceItemId,
                    Description = entity.Value.Description,
                    DeviceId = entity.Value.DeviceId,
                    Name = entity.Value.Name,
                    DeviceType = Enum.GetName(entity.Value.DeviceType),
                    PPID = entity.Value.PPID,
                    Capability = entity.Value.Capability != null ? new List<string>(entity.Value.Capability) : null,
                    Manufacturer = entity.Value.Manufacturer,
                    Model = entity.Value.Model,
                    Properties = props,
                    ParentIndex = ShimLayerHelper._enumBaseDataSA?.Count > 0 ? ShimLayerHelper._enumBaseDataSA.First().Value?.DeviceItemId : entity.Value.DeviceItemId
                });

                // A child list is created only when the converted device has children; otherwise
                // Devices is not assigned here.
                if (entity.Value.Devices != null && entity.Value.Devices.Count>0)
                {
                    // The node just added is reached through LastOrDefault over the dictionary.
                    ShimLayerHelper._enumFullSysData.LastOrDefault().Value.Devices = new List<FullSysInfoData>();
                    foreach (var itrEntity in entity.Value.Devices) //Add the Devices to osData
                    {
                        // Each child records this device's DeviceItemId as its parent index.
                        AddTestDataForFullSysInfoRecursive(itrEntity, ShimLayerHelper._enumFullSysData.LastOrDefault().Value.Devices, entity.Value.DeviceItemId); //Add Devices recursively
                    }
                }
            }
        }

        /// <summary>
        /// Method To Link Contigous Test To Their Data ie. Enumerated Data
        /// </summary>
        /// <param name="addTestData"></param>
        /// <param name="testData"></param>
        /// <param name="itemIDList"></param>
        /// <returns></returns>
        private static void UpdateTestDataForFullSysInfo(Dictionary<string, FullSysInfoData> addTestData, List<TestInfo> testData, List<string> itemIDList, ConcurrentBag<TestInfo> updateTest)
        {
            // Walks the top-level nodes. Nested nodes are handled through AddTestDataRecursive
            // below.
            foreach (var entity in addTestData.Select(x => x.Value))
            {
                // A device matches an item ID when its DeviceItemId contains that ID as a
                // substring; an ID "AB" matches "AB_2". Each matching ID repeats the steps below
                // for that device.
                foreach (var commodity in itemIDList.Where(commodity => entity.DeviceItemId.Contains(commodity)))
                {
                    // CorrectDeviceType edits the last test in place and returns the same list, so
                    // this assignment keeps the same object.
                    testData = CorrectDeviceType(testData);
                    // Gets a filtered copy, so one device's removals do not affect the tests seen
                    // by other devices.
                    var testModified = CheckEntityTestEliminate(commodity, testData, entity);
                    AddDeviceTypeToTestData(testModified, entity.DeviceType, updateTest);
                    // Replaces ApplicableTest whenever the filtered list is non-empty, so with
                    // several matching IDs the last one decides.
                    UpdateApplicableIndex(entity, testModified);
                }
                if (entity.Devices!=null && entity.Devices.Count > 0)
                {
                    // Child nodes get the same matching with the same commodity tests.
                    AddTestDataRecursive(itemIDList, entity.Devices, testData, updateTest);
                }
            }
        }

        /// <summary>
        /// Same per-device work as the top level, applied depth-first to nested device lists;
        /// recursion depth equals the depth of the tree.
        /// </summary>
        private static void AddTestDataRecursive(List<string> itemIDList, List<FullSysInfoData> testDataEntity, List<TestInfo> testData, ConcurrentBag<TestInfo> testReturn)
        {
            foreach (var entity in testDataEntity)
            {
                foreach (var commodity in itemIDList.Where(commodity => entity.DeviceItemId.Contains(commodity)))
                {
                    testData = CorrectDeviceType(testData);
                    var testModified = CheckEntityTestEliminate(commodity, testData, entity); //Final Fix for Associate Test for Disply/Monitor/GPU
                    AddDeviceTypeToTestData(testModified, entity.DeviceType, testReturn);
                    UpdateApplicableIndex(entity, testModified);
                }
                if (entity.Devices != null && entity.Devices.Count > 0)
                {
                    AddTestDataRecursive(itemIDList, entity.Devices, testData, testReturn); //Add Devices Test Recursively
                }
            }
        }

        /// <summary>
        /// Tags the filtered tests and their copies in the bag with the device's type; when several
        /// devices share a test, the last one to write wins.
        /// </summary>
        private static void AddDeviceTypeToTestData(List<TestInfo> testsToUpdate, string deviceType, ConcurrentBag<TestInfo> testsToReturn)
        {
            foreach (var entity in testsToUpdate)
            {
                // The filtered list is a copy, but its TestInfo objects are shared with the
                // commodity's list, so this value is also seen by devices handled later.
                entity.DeviceType = deviceType; //Assign Device Type while Updating Test with their Index For Full System Info
                // Enumerating a ConcurrentBag works on a snapshot, so this lookup is safe while
                // other workers add. Only the first bag test with the same name is updated.
                var testToReturn = testsToReturn.FirstOrDefault(x => x.Name == entity.Name);
                if(testToReturn!=null)
                {
                    testToReturn.DeviceType = deviceType;
                }
            }
        }


        /// <summary>
        /// Method To Update Applicable Test Index To Devices
        /// </summary>
        /// <param name="addTestData"></param>
        /// <param name="testData"></param>
        /// <returns></returns>
        private static void UpdateApplicableIndex(FullSysInfoData addTestData, List<TestInfo> testData)
        {
            // An empty test list leaves any earlier ApplicableTest in place. A non-empty one
            // replaces it, under the device's lock, since workers of two commodities may match
            // the same device.
            if (testData.Count > 0)
            {
                // The lock is on the device node itself, so only workers writing the same device
                // wait on each other.
                lock (addTestData)
                {
                    addTestData.ApplicableTest = new List<string>();
                    foreach (var newtest in testData)
                    {
                        // Stores each test's Index, not its name.
                        addTestData.ApplicableTest.Add(newtest.Index);
                    }
                }
            }
        }

        /// <summary>
        /// Method to handle the data of power plan that received from shim layer to build aggregate keys
        /// </summary>
        private static void HandlePowerPlan()
        {
            // These names serve both as the JSON keys read out of ACMode and DCMode and as the
            // flat property keys removed afterwards.
            var removingFields = new List<string> { "TurnOffDisplayAfterSeconds", "SleepAfterSeconds", "DisplayBrightnessPercentage" };
            var parentFields = new List<string> { "ACMode", "DCMode" };
            // Only converted devices of type PowerPlan are reshaped; they are the same objects
            // that hang under the base device.
            var powerPlans = ShimLayerHelper._enumDataConverted.Where(device => device.Value.DeviceType == CommodityType.PowerPlan).Select(x => x.Value);
            foreach (var powerPlanData in powerPlans)
            {
                bool containsJson = false;
                // Selects properties whose key is ACMode or DCMode, as matched by
                // ShimLayerHelper.ContainsIgnoreCase.
                var properties = powerPlanData.Properties.Where(property => ShimLayerHelper.ContainsIgnoreCase(parentFields, property.Key));
                foreach (var property in properties)
                {
                    // Only the first string of the value list is tested; a null value list gives
                    // null, which IsValidJson rejects.
                    var value = property.Value?[0];

                    // Valid JSON that is not an object, for example a plain number, is left as it
                    // is.
                    if (IsValidJson(value) && JsonNode.Parse(value) is JsonObject jObject)
                    {
                        containsJson = true;
                        // The JSON text is replaced by child properties. From
                        // {"TurnOffDisplayAfterSeconds":600} this gives TurnOffDisplayAfterSeconds
                        // ["600"], plus SleepAfterSeconds and DisplayBrightnessPercentage each
                        // holding [null].
                        property.Value = null;
                        property.Properties = new List<Property>();
                        foreach (var item in removingFields)
                        {
                            // A missing key gives null, which still produces a child property with
                            // a single null value.
                            var itemValue = jObject[item]?.ToString();

                            // Integer text is typed MultiString and anything else String, so "600"
                            // gives MultiString and a missing value gives String.
                            var dataType = int.TryParse(itemValue, out _) ? PropertyType.MultiString : PropertyType.String;

                            var p = new Property
                            {
                                Name = item,
                                Key = item,
                                Value = new List<string> { itemValue },
                                DataType = dataType
                            };
                            property.Properties.Add(p);
                        }
                    }
                }
                // The flat copies of the three fields are removed only when at least one of ACMode
                // or DCMode held a JSON object.
                if (containsJson)
                {
                    powerPlanData.Properties.RemoveAll(property => ShimLayerHelper.ContainsIgnoreCase(removingFields, property.Key));
                }
            }
        }

        private static List<FullSysInfo> FillFullSystemInformationData(List<TestInfo> allTestsData)
        {
            // Without base data there is no root, so an empty list is returned.
            if (ShimLayerHelper._enumBaseDataSA.Count > 0)
            {
                var baseData = ShimLayerHelper._enumBaseDataSA.ElementAt(0).Value;
                List<Property> props = new List<Property>(baseData.CloneClassMembersList());
                // Fills in missing test device types before the tests are placed in TestsDetails.
                UpdateMissedDeviceTypes(allTestsData);
                // The base device becomes the root node. It gets no ParentIndex, unlike the
                // top-level nodes, which point to it.
                ShimLayerHelper._enumFullSysInfoDataSA.Add(ShimLayerHelper._enumBaseDataSA.ElementAt(0).Key, new FullSysInfoData()
                {
                    DeviceItemId = baseData.DeviceItemId,
                    Description = baseData.Description,
                    DeviceId = baseData.DeviceId,
                    Name = baseData.Name,
                    DeviceType = Enum.GetName(baseData.DeviceType),
                    PPID = baseData.PPID,
                    Capability = baseData.Capability != null ? new List<string>(baseData.Capability) : null,
                    Manufacturer = baseData.Manufacturer,
                    Model = baseData.Model,
                    Properties = props
                });
                // The root's children are the same node objects that hold ApplicableTest indexes
                // from the association step.
                ShimLayerHelper._enumFullSysInfoDataSA.ElementAt(0).Value.Devices = ShimLayerHelper._enumFullSysData.Select(item => item.Value).ToList();

                var fullSysInfos = new List<FullSysInfo>();
                // The result always has exactly one FullSysInfo, whose Devices list holds the
                // single root node.
                fullSysInfos.Add(new FullSysInfo() { Devices = ShimLayerHelper._enumFullSysInfoDataSA.Select(item => item.Value).ToList(), TestsDetails = allTestsData });
                if (fullSysInfos.LastOrDefault() != null)
                {
                    fullSysInfos.LastOrDefault().AlertDetails = new List<AlertDetails>();
                }

                // Alerts are read from the converted EnumerationData tree, not from the
                // FullSysInfoData copies.
                var modifieddata = ShimLayerHelper._enumDataConverted.Select(item => item.Value).ToList();

                //Alert Parsing 
                foreach (var item in modifieddata)
                {
                    // Only the first OperatingSystem entry is read; break stops after it.
                    if (item.DeviceItemId == "OperatingSystem")
                    {
                        // Each call turns one event group into alerts and removes that group, so
                        // events do not appear in the software tree built below.
                        ExtractEntityData("UnexpectedShutdownEvent", item, fullSysInfos.LastOrDefault()?.AlertDetails);
                        ExtractEntityData("ApplicationCrashEvent", item, fullSysInfos.LastOrDefault()?.AlertDetails);
                        ExtractEntityData("ApplicationHangEvent", item, fullSysInfos.LastOrDefault()?.AlertDetails);
                        ExtractEntityData("BsodEvent", item, fullSysInfos.LastOrDefault()?.AlertDetails);
                        break;
                    }
                }

                // Removes the OperatingSystem node from the device tree and rebuilds it as a
                // software tree from the converted data, once the alert events are taken out.
                fullSysInfos.LastOrDefault().OperatingSystemDetails = IsolateOSData(fullSysInfos.LastOrDefault()?.Devices,
                ShimLayerHelper._enumDataConverted.Select(item => item.Value).ToList());

                // Returned as one list for the caller's IEnumerable.
                return fullSysInfos;
            }
            return new List<FullSysInfo>();
        }

        /// <summary>
        /// Gives tests with no device type, or with Unknown, a type taken from their name.
        /// </summary>
        private static void UpdateMissedDeviceTypes(List<TestInfo> testData)
        {
            if (testData == null)
            {
                return;
            }

            foreach (var test in testData)
            {
                // Tests that already have a type other than Unknown are left unchanged.
                if (test.DeviceType == null || test.DeviceType == Enum.GetName(CommodityType.Unknown))
                {
                    // Goes through CommodityType values 0 up to Max in numeric order; the first
                    // name found in the test name wins, ignoring case, so "SpeakerOutput" becomes
                    // Speaker unless an earlier value's name also appears.
                    for(int type = 0; type < (int)CommodityType.Max; type++)
                    {
                        var deviceType = Enum.GetName(typeof(CommodityType), type);
                        if (test.Name.Contains(deviceType, StringComparison.InvariantCultureIgnoreCase))
                        {
                            test.DeviceType = Enum.GetName((CommodityType)type);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Event groups sit under the OperatingSystem node's BaseSoftwaresInfo child. Each child of
        /// the matching group becomes one alert.
        /// </summary>
        private static void ExtractEntityData(string entity, EnumerationData dataCollection, List<AlertDetails> alertData)
        {
            foreach (var singleEntity in dataCollection.Devices.FirstOrDefault(x => x.DeviceItemId == "BaseSoftwaresInfo").Devices)
            {
                if (singleEntity.DeviceItemId == entity)
                {
                    foreach (var item in singleEntity.Devices) //Extract Data Here
                    {
                        var createdAlert = new AlertDetails();
                        // Sets Key, Type and Title from the group name; the empty KeyValues set
                        // there is replaced two lines later.
                        FillBasicAlertDetails(createdAlert, entity);
                        createdAlert.Message = FillAlertMessage(item);
                        createdAlert.KeyValues = FillAlertKeyValue(item);
                        createdAlert.Time = FillTimeDetails(item);
                        alertData.Add(createdAlert);
                    }
                    // The group is removed after its events are read. The break is needed because
                    // changing the list being looped over would make the next step of the foreach
                    // throw.
                    dataCollection.Devices.FirstOrDefault(x => x.DeviceItemId == "BaseSoftwaresInfo")?.Devices.Remove(singleEntity); //Remove the Entity With Data After Extraction to prevent unecessary OS data
                    break;
                }
            }
        }

        /// <summary>
        /// Maps the four event group names to the alert's key, type and title; any other name
        /// leaves them unset.
        /// </summary>
        private static void FillBasicAlertDetails(AlertDetails createdAlert, string entity)
        {
            switch (entity)
            {
                case "UnexpectedShutdownEvent":
                    createdAlert.Key = "UnexpectedShutdown";
                    createdAlert.Type = "UNEXPECTED_SHUTDOWN";
                    createdAlert.Title = "Unexpected Shut Down";
                    createdAlert.KeyValues = new List<KeyValue>();
                    break;

                case "ApplicationCrashEvent":
                    createdAlert.Key = "AppError";
                    createdAlert.Type = "APPLICATION_CRASH";
                    createdAlert.Title = "Application Error";
                    createdAlert.KeyValues = new List<KeyValue>();
                    break;

                case "ApplicationHangEvent":
                    createdAlert.Key = "AppHang";
                    createdAlert.Type = "APLLICATION_HANG";
                    createdAlert.Title = "Application Hang";
                    createdAlert.KeyValues = new List<KeyValue>();
                    break;

                case "BsodEvent":
                    createdAlert.Key = "Bsod";
                    createdAlert.Type = "BSOD_CRASH";
                    createdAlert.Title = "Blue Screen Of Death";
                    createdAlert.KeyValues = new List<KeyValue>();
                    break;
            }
        }

        /// <summary>
        /// Builds the alert time from the first property whose key contains eventtime or
        /// bugchecktime, ignoring case, and whose first value is not null.
        /// </summary>
        private static Time FillTimeDetails(EnumerationData data)
        {
            var time = new Time();
            foreach (var item in data.Properties)
            {
                if (item.Key != null && (item.Key.Contains("eventtime", StringComparison.InvariantCultureIgnoreCase) || item.Key.Contains("bugchecktime", StringComparison.InvariantCultureIgnoreCase)))
                {
                    if (item.Value != null && item.Value.Count > 0)
                    {
                        var timeValue = item.Value.FirstOrDefault();
                        if (timeValue != null)
                        {
                            // Double quotes around the stored value are removed before parsing,
                            // which uses the current culture.
                            timeValue = timeValue.Replace("\"", string.Empty);
                            DateTime parsedTime;
                            if (DateTime.TryParse(timeValue, out parsedTime))
                            {
                                time.Day = parsedTime.Day;
                                time.Text = parsedTime;
                                time.Hour = parsedTime.Hour;
                                time.Minute = parsedTime.Minute;
                                time.Month = parsedTime.Month;
                                time.Second = parsedTime.Second;
                                time.Millisecond = parsedTime.Millisecond;
                                time.Year = parsedTime.Year;
                            }
                            // The loop stops at the first candidate even when parsing fails, which
                            // leaves a default Time.
                            break;
                        }
                    }
                }
            }
            return time;
        }

        /// <summary>
        /// Copies every property key with its values; a null value list becomes an empty list.
        /// </summary>
        private static List<KeyValue> FillAlertKeyValue(EnumerationData data)
        {
            var keyValueList = new List<KeyValue>();
            foreach (Property item in data.Properties)
            {
                keyValueList.Add(new KeyValue()
                {
                    Key = item.Key,
                    Value = item.Value != null ? new List<string>(item.Value) : new List<string>(),
                });
            }
            return keyValueList;
        }

        /// <summary>
        /// Builds one line per property as "Key : v1,v2," plus a newline; Key "Code" with values
        /// ["41","0"] gives "Code : 41,0,\n".
        /// </summary>
        private static string FillAlertMessage(EnumerationData data)
        {
            StringBuilder alertmessage = new StringBuilder();
            try
            {
                foreach (Property item in data.Properties)
                {
                    if (item.Key != null)
                    {
                        // A null key leaves out the label, and a null value list leaves only the
                        // newline.
                        alertmessage.Append($"{item.Key} : ");
                    }

                    if (item.Value != null)
                    {
                        foreach (var itemvalue in item.Value)
                        {
                            alertmessage.Append($"{itemvalue},");
                        }
                        alertmessage.Append('\n');
                    }
                    else
                    {
                        alertmessage.Append('\n');
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception, the text built so far is still returned.
                Logger.Error($"FillAlertMessage: Exception raised While Filling Alert Message => {ex} ");
            }
            return alertmessage.ToString();
        }

        /// <summary>
        /// Removes the OperatingSystem node from the hardware tree and returns it rebuilt as
        /// software from the converted data, or null if there is none.
        /// </summary>
        private static OperatingSystem IsolateOSData(List<FullSysInfoData> deleteOS, List<EnumerationData> moveOS)
        {
            // deleteOS is the single-root list built above, so ElementAt(0) is the base device
            // node.
            foreach (var item in deleteOS.ElementAt(0).Devices)
            {
                if (item.DeviceItemId == "OperatingSystem")
                {
                    deleteOS.ElementAt(0).Devices.Remove(item);
                    // The break stops the loop right after removing from the list it is
                    // enumerating, so the foreach never advances past the change.
                    break;
                }
            }

            foreach (var item in moveOS)
            {
                if (item.DeviceItemId == "OperatingSystem")
                {
                    return ExtractAllOsAndOrganize(item);
                }
            }
            return null;
        }

        /// <summary>
        /// The OS node becomes the root software entry, using its Name as both index and parent
        /// index and tagged with the attribute "OS".
        /// </summary>
        private static OperatingSystem ExtractAllOsAndOrganize(EnumerationData currOSData)
        {
            var OSData = new OperatingSystem();
            OSData.Softwares = new List<Software>();
            OSData.Softwares.Add(new Software()
            {
                SoftwareName = currOSData.Name,
                SoftwareIndex = currOSData.Name,
                SoftwareType = currOSData.DeviceType.ToString(),
                ParentSoftwareIndex = currOSData.Name,
                Capability = currOSData.Capability == null ? null : new List<string>(currOSData.Capability),
                Description = currOSData.Description,
                Location = "System",
                Properties = new List<Property>(currOSData.Properties),
                SoftwareAttributes = new List<string>() { "OS" },
                Softwares = new List<Software>()
            });
            // Children are converted with the OS name as their parent index.
            if (currOSData.Devices != null)
            {
                foreach (var item in currOSData.Devices)
                {
                    ExtractOsDataRecursive(item, OSData.Softwares.LastOrDefault()?.Softwares, currOSData.Name);
                }
            }
            return OSData;
        }

        /// <summary>
        /// Name is the DeviceItemId, and type is the text before the first underscore, so
        /// "Application_12" gives type "Application". Entries whose id contains "Application_" are
        /// indexed by Description; others by DeviceItemId.
        /// </summary>
        private static void ExtractOsDataRecursive(EnumerationData currOSData, List<Software> modifiedOSData, string parentIndex)
        {
            modifiedOSData.Add(new Software()
            {
                SoftwareName = currOSData.DeviceItemId,
                SoftwareType = currOSData?.DeviceItemId?.Split('_')?[0],
                SoftwareIndex = currOSData.DeviceItemId.Contains("Application_") ? currOSData.Description : currOSData.DeviceItemId,
                ParentSoftwareIndex = parentIndex,
                Description = currOSData.Description,
                Location = "System",
                Properties = new List<Property>(currOSData.Properties),
                Softwares = new List<Software>(),
                Capability = currOSData.Capability == null ? null : new List<string>(currOSData.Capability),
                SoftwareAttributes = currOSData.Capability == null ? null : new List<string>(currOSData.Capability)
            });

            if (currOSData.Devices != null)
            {
                foreach (var item in currOSData.Devices)
                {
                    // The entry just added is the last one in the list. Its children get this
                    // node's DeviceItemId as their parent index.
                    ExtractOsDataRecursive(item, modifiedOSData.LastOrDefault().Softwares, currOSData.DeviceItemId);
                }
            }
        }

        /// <summary>
        /// Only the last test in the list is checked. The first match in the order TouchPad,
        /// ActivePen, TouchScreen, Mouse sets its type, so "TouchPadMouseTest" becomes Touchpad.
        /// The same list is returned.
        /// </summary>
        private static List<TestInfo> CorrectDeviceType(List<TestInfo> testsToReturn)
        {
            var testToCorrect = testsToReturn.LastOrDefault();
            if (testToCorrect != null && testsToReturn.Count > 0)
            {
                if (testToCorrect.Name.Contains("TouchPad", StringComparison.OrdinalIgnoreCase)) //Fix the Device Type
                {
                    testToCorrect.DeviceType = "Touchpad";
                }
                else if (testToCorrect.Name.Contains("ActivePen", StringComparison.OrdinalIgnoreCase))
                {
                    testToCorrect.DeviceType = "PointingDevice";
                }
                else if (testToCorrect.Name.Contains("TouchScreen", StringComparison.OrdinalIgnoreCase))
                {
                    testToCorrect.DeviceType = "Touchscreen";
                }
                else if (testToCorrect.Name.Contains("Mouse", StringComparison.OrdinalIgnoreCase))
                {
                    testToCorrect.DeviceType = "Mouse";
                }
            }

            return testsToReturn;
        }

        /// <summary>
        /// Copies one converted node and, depth-first, its children into the given list, giving
        /// each child this node's DeviceItemId as its parent index.
        /// </summary>
        private static void AddTestDataForFullSysInfoRecursive(EnumerationData enumData, List<FullSysInfoData> enumFullSysData, string parentIndex)
        {
            List<Property> props = new List<Property>(enumData.CloneClassMembersList());
            enumFullSysData.Add(new FullSysInfoData()
            {
                DeviceItemId = enumData.DeviceItemId,
                Description = enumData.Description,
                DeviceId = enumData.DeviceId,
                Name = enumData.Name,
                DeviceType = Enum.GetName(enumData.DeviceType),
                PPID = enumData.PPID,
                Capability = enumData.Capability != null ? new List<string>(enumData.Capability) : null,
                Manufacturer = enumData.Manufacturer,
                Model = enumData.Model,
                Properties = props,
                ParentIndex = parentIndex
            });
            if (enumData.Devices!=null && enumData.Devices.Count > 0)
            {
                if (enumFullSysData.LastOrDefault() != null)
                {
                    // The child list is created only when there are children, so leaf nodes keep
                    // whatever Devices value FullSysInfoData starts with.
                    enumFullSysData.LastOrDefault().Devices = new List<FullSysInfoData>();
                }
                foreach (var itrEnumData in enumData.Devices) //Add the Devices to FullSysInfo
                {
                    AddTestDataForFullSysInfoRecursive(itrEnumData, enumFullSysData.LastOrDefault()?.Devices, enumData.DeviceItemId); //Add Devices recursively
                }
            }
        }

        /// <summary>
        /// Reads the first value of the PhysicalMedium property (exact key) in lower case and
        /// returns "wired" or "wireless" if that text contains it; otherwise returns an empty
        /// string.
        /// </summary>
        private static string GetNetworkType(FullSysInfoData enumData)
        {
            if (enumData == null)
            {
                return string.Empty;
            }

            foreach (var prop in enumData.Properties)
            {
                if (prop.Key == "PhysicalMedium")
                {
                    string instance = prop.Value.Count > 0 ? prop.Value.ElementAt(0).ToLowerInvariant() : string.Empty;
                    if (instance.Contains("wired"))
                    {
                        return "wired";
                    }

                    if (instance.Contains("wireless"))
                    {
                        return "wireless";
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// For a monitor commodity, replaces the tests with every test whose name contains
        /// "display". For the two graphics tokens, drops each test whose name holds the second
        /// checked token when the manufacturer is known and lacks the first.
        /// </summary>
        private static List<TestInfo> FullSysInfoVideoTestAssociationCheck(List<TestInfo> testData, FullSysInfoData fullSysData, List<TestInfo> testModified, string commodity)
        {
            var testsToRemove = new List<TestInfo>();
            if (commodity.Contains("monitor", StringComparison.InvariantCultureIgnoreCase))
            {
                // Works from the full testData, so any filtering done earlier on testModified is
                // discarded.
                testModified = testData.Where(test => test.Name.Contains("display", StringComparison.OrdinalIgnoreCase)).ToList(); //To Associate Monitor tests that are Display Tests not with the Video as well
            }
            else if (commodity.Contains("video", StringComparison.InvariantCultureIgnoreCase) || commodity.Contains("amd", StringComparison.InvariantCultureIgnoreCase))
            {
                string manufacturer = fullSysData.Manufacturer;
                foreach (var newtest in testModified)
                {
                    if (manufacturer != null && !manufacturer.Contains("nvidia", StringComparison.InvariantCultureIgnoreCase) && newtest.Name.Contains("cuda", StringComparison.InvariantCultureIgnoreCase)) //Precondition Check for NVIDIA Driver Installation
                    {
                        // Removals are collected first and applied after the loop, because
                        // removing while enumerating testModified would throw.
                        testsToRemove.Add(newtest);
                    }
                }
                foreach (var test in testsToRemove)
                {
                    testModified.Remove(test);
                }
            }
            return testModified;
        }

        /// <summary>
        /// For mouse, touchscreen or touchpad commodities, returns only the tests whose name
        /// contains the same word, taken from the full list; other commodities pass through
        /// unchanged.
        /// </summary>
        private static List<TestInfo> FullSysInfoPointingDeviceTestAssociationCheck(List<TestInfo> testData, List<TestInfo> testModified, string commodity)
        {
            if (commodity.Contains("mouse", StringComparison.InvariantCultureIgnoreCase))
            {
                return testData.Where(test => test.Name.Contains("mouse", StringComparison.InvariantCultureIgnoreCase)).ToList(); 
            }
            else if (commodity.Contains("touchscreen", StringComparison.InvariantCultureIgnoreCase))
            {
                return testData.Where(test => test.Name.Contains("touchscreen", StringComparison.InvariantCultureIgnoreCase)).ToList();
            }
            else if (commodity.Contains("touchpad", StringComparison.InvariantCultureIgnoreCase))
            {
                return testData.Where(test => test.Name.Contains("touchpad", StringComparison.InvariantCultureIgnoreCase)).ToList();
            }
            return testModified;
        }

        /// <summary>
        /// Works on a copy of the commodity's tests. Network and sound tests are filtered by
        /// device, then the video and pointing checks run on every commodity in that order.
        /// </summary>
        private static List<TestInfo> CheckEntityTestEliminate(string commodity, List<TestInfo> testData, FullSysInfoData fullSysData)
        {
            // Only the list is copied; its TestInfo objects are still shared with testData.
            List<TestInfo> testModified = new List<TestInfo>(testData);
            //================================To Refine Audio and Network Testing according to correct Device Type=========================================
            if (commodity.Contains("network", StringComparison.InvariantCultureIgnoreCase))
            {
                // An empty network type leaves every network test in place.
                var networkType = ShimLayerFullSysInfo.GetNetworkType(fullSysData);
                foreach (var test in testModified)
                {
                    if (networkType != string.Empty && !test.Name.Contains(networkType, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // At most one test is removed: the first whose name lacks the type. With
                        // type "wireless" and tests WirelessScan and WiredLink, WiredLink is
                        // removed. The break also keeps the foreach from advancing after the
                        // change.
                        testModified.Remove(test);
                        break;
                    }
                }
            }
            else if (commodity.Contains("sound", StringComparison.InvariantCultureIgnoreCase))
            {
                // Speakers lose the first test whose name contains "input", and microphones the
                // first containing "output". If none is found, Remove gets null and removes
                // nothing.
                if (fullSysData.DeviceType == Enum.GetName(CommodityType.Speaker))
                {
                    TestInfo inputTest = testModified.FirstOrDefault(x => x.Name.Contains("input", StringComparison.InvariantCultureIgnoreCase)); // To Fix SpeakerTest Assosciation
                    testModified.Remove(inputTest);
                }
                else if (fullSysData.DeviceType == Enum.GetName(CommodityType.Microphone))
                {
                    TestInfo outputTest = testModified.FirstOrDefault(x => x.Name.Contains("output", StringComparison.InvariantCultureIgnoreCase)); // To Fix Microphone Test Assosciation 
                    testModified.Remove(outputTest);
                }
            }

            //--------For Assosiation of some tests with their specfic entityType like monitor->display tests-----------
            testModified = FullSysInfoVideoTestAssociationCheck(testData, fullSysData, testModified, commodity);
            // Runs after the video check, so a pointing-device commodity replaces whatever that
            // step returned.
            testModified = FullSysInfoPointingDeviceTestAssociationCheck(testData, testModified, commodity);

            return testModified;
        }

        /// <summary>
        /// Checks whether a given string is a valid JSON.
        /// </summary>
        /// <param name="jsonString">The JSON string to validate.</param>
        /// <returns><c>true</c> if the string is valid JSON; otherwise, <c>false</c>.</returns>
        private static bool IsValidJson(string jsonString)
        {
            // A null value counts as not JSON without logging; only a JsonException from parsing
            // is caught and logged as an error.
            if (jsonString == null)
            {
                return false;
            }

            try
            {
                // Try to parse the JSON string
                using var doc = JsonDocument.Parse(jsonString);
                // If parsing succeeds, it's valid JSON
                return true;
            }
            catch (JsonException ex)
            {
                // Handle invalid JSON as needed
                Logger.Error($"Exception has been thrown while validating the json: {ex.Message}");
                return false;
            }
        }
    }
}
