/*
 * Loads an error-injection config file that sits beside the executing assembly and turns each
 * usable line into an ErrorInjectionInfo keyed by test name. LoadErrorInjectionData does nothing
 * unless _isTestModeON is set. Otherwise it clears errorInjectionData, reads the file, drops
 * comment and section lines, and hands each remaining line to ParseErrorConfig. ParseErrorConfig
 * splits the line into commodity, test name, error code and result, and ignores lines whose result
 * is Passed. It rejects lines with an unknown commodity, a test name already loaded, or an error
 * code not allowed for the commodity. Because the duplicate check reads errorInjectionData while
 * it is being filled, the first valid line for a test name wins.
 */
using Torritix.SupportAssist.Client.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Torritix.SupportAssist.Client.ShimLayer
{
    public class ErrorInjectionInfo
    {
        public CommodityType Commodity { get; set; }
        public string TestName { get; set; }
        public string ErrorCode { get; set; }
        public Result Result { get; set; }
    };

    public static class ErrorInjectionImpl
    {
        /// <summary>
        /// Both '=' and '.' act as field separators, so a line needs four non-empty parts whatever
        /// mix of the two it uses. A test name containing either character splits into too many
        /// parts and is rejected.
        /// </summary>
        private static readonly char[] splitRules = new char[] { '=', '.' };
        /// <summary>
        /// Allowed error codes per commodity. Every commodity other than Unknown that parses from the
        /// config must have an entry here, or the lookup in ParseErrorConfig throws
        /// KeyNotFoundException and the whole load stops in the outer catch.
        /// </summary>
        private static readonly Dictionary<CommodityType, List<string>> _commodityErrorCodes = new Dictionary<CommodityType, List<string>>()
        {
            { CommodityType.Audio , new List<string>() { "D1601", "D1602", "D1603", "D1604", "D1605", "D1606", "D1607", "D1608", "D1609", "D1610", "D1611", "D1612", "D1613", "D1614", "D1615"} },
            { CommodityType.Battery , new List<string>() { "D0301", "D0302", "D0303", "D0304", "D0305"} },
            { CommodityType.Charger , new List<string>() { "D2101"} },
            { CommodityType.Cable , new List<string>() { "D0901", "D0902", "D0903", "D0904", "D0905", "D0915"} },
            { CommodityType.Camera , new List<string>() { "D1701", "D1702", "D1703", "D1704", "D1705", "D1706", "D1707", "D1708", "D1709" } },
            { CommodityType.CPU , new List<string>() { "D0101", "D0102", "D0103", "D0104", "D0105", "D0106", "D0107", "D0108", "D0109", "D0110", "D0111", "D0112", "D0113", "D0114", "D0115", "D0116", "D0117" } },
            { CommodityType.Stylus , new List<string>() { "D1901", "D1902", "D1903", "D1904" } },
            { CommodityType.Monitor , new List<string>() { "D1401" } },
            { CommodityType.Fan , new List<string>() { "D0501", "D0502", "D0503", "D0504", "D0505", "D0506"} },
            { CommodityType.Biometric , new List<string>() { "D1801"} },
            { CommodityType.Keyboard , new List<string>() { "D1001"} },
            { CommodityType.BlueTooth , new List<string>() { "D1314"} },
            { CommodityType.Memory , new List<string>() { "D0201", "D0202", "D0203", "D0204", "D0205", "D0206", "D0207", "D0208", "D0209", "D0210", "D0211", "D0212", "D0213", "D0214"} },
            { CommodityType.Network , new List<string>() { "D1301", "D1302", "D1303", "D1304", "D1305", "D1306", "D1307", "D1308", "D1309", "D1310", "D1311", "D1312", "D1313", "D1314", "D1315", "D1316"} },
            { CommodityType.NetworkCard , new List<string>() { "D1301", "D1302", "D1303", "D1304", "D1305", "D1306", "D1307", "D1308", "D1309", "D1310", "D1311", "D1312", "D1313", "D1314", "D1315", "D1316"} },
            { CommodityType.WirelessLan , new List<string>() { "D1301", "D1302", "D1303", "D1304", "D1305", "D1306", "D1307", "D1308", "D1309", "D1310", "D1311", "D1312", "D1313", "D1314", "D1315", "D1316"} },
            { CommodityType.PCI , new List<string>() { "D0701"} },
            { CommodityType.Storage , new List<string>() { "D0401", "D0402", "D0403", "D0404", "D0405", "D0406", "D0407", "D0408", "D0409", "D0410", "D0411", "D0412", "D0413", "D0414", "D0415", "D0416", "D0417"} },
            { CommodityType.Mouse , new List<string>() { "D2001" } },
            { CommodityType.Touchpad , new List<string>() { "D1101" } },
            { CommodityType.TouchScreen , new List<string>() { "D1201", "D1202", "D1203" } },
            { CommodityType.USBData , new List<string>() { "D0601", "D0602", "D0603", "D0604" } },
            { CommodityType.Video , new List<string>() { "D1401", "D0801", "D0802", "D0803", "D0804", "D0805", "D0806", "D0807", "D0808", "D0809", "D0810", "D0811", "D0812", "D0813", "D0814", "D0815", "D0816", "D0817", "D0818", "D0819", "D2201", "D2202" } },
            { CommodityType.Dock , new List<string>(){"D1599", "D1501", "D1502", "D1503", "D1504", "D1505", "D1506", "D1507", "D1508", "D1509", "D1510", "D1511", "D1512", "D1513", "D1514", "D1515",
                "D1516", "D1517", "D1518", "D1519", "D1520", "D1521", "D1522", "D1523", "D1524", "D1525", "D1526", "D1527", "D1528", "D1529", "D1530", "D1531",
                "D1532", "D1533", "D1534", "D1535"} }
        };

        /// <summary>
        /// Gate for LoadErrorInjectionData; while it is false a load call returns at once and
        /// leaves whatever errorInjectionData already holds.
        /// </summary>
        internal static bool _isTestModeON { get; set; }
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(ErrorInjectionImpl));
        /// <summary>
        /// Holds only lines that passed every check in ParseErrorConfig, and ParseErrorConfig also
        /// reads it to reject a second line for the same test.
        /// </summary>
        internal static Dictionary<string, ErrorInjectionInfo> errorInjectionData { get; set; } = new Dictionary<string, ErrorInjectionInfo>();
        /// <summary>
        /// Resolved once, when the class is initialised, against the folder of the executing
        /// assembly rather than the current directory.
        /// </summary>
        private static readonly string ErrorInjectionDataFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ErrorInjection_Config.ini");

        internal static void LoadErrorInjectionData()
        {
            try
            {
                if (!_isTestModeON)
                {
                    return;
                }

                // Cleared before reading so that lines removed from the file do not survive a
                // reload, and so the duplicate check in ParseErrorConfig only sees entries from
                // this pass.
                errorInjectionData.Clear();

                if (File.Exists(ErrorInjectionDataFilePath))
                {
                    Logger.Info("LoadErrorInjectionData : Processing error injection file " + ErrorInjectionDataFilePath);
                    // The text is split on Environment.NewLine with blank entries dropped. After
                    // trimming, lines starting with // are comments and lines starting with [ are
                    // section headers, and neither is parsed.
                    foreach (string line in File.ReadAllText(ErrorInjectionDataFilePath).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Where(line => { return (!line.Trim().StartsWith("//") && !line.Trim().StartsWith('[')); }))
                    {
                        ErrorInjectionInfo eInfo = ParseErrorConfig(line);
                        if (eInfo != null)
                        {
                            // ParseErrorConfig already rejects a TestName that is present, so this
                            // indexer assignment only ever adds a new key.
                            errorInjectionData[eInfo.TestName] = eInfo;
                        }
                    }
                    // Zero entries means every line was Passed, invalid or a comment, so it is
                    // logged at debug level rather than treated as an error.
                    if (errorInjectionData.Count == 0)
                    {
                        Logger.Debug("LoadErrorInjectionData : Config file does not has any FAIL setup");
                    }
                }
                else
                {
                    Logger.Error("LoadErrorInjectionData : Config file does not exist " + ErrorInjectionDataFilePath);
                }
            }
            catch (Exception ex)
            {
                // Entries added before the exception stay in errorInjectionData, so an interrupted
                // load can leave a partial set.
                Logger.Error($"LoadErrorInjectionData : {ex}");
            }
        }

        private static ErrorInjectionInfo ParseErrorConfig(string line)
        {
            bool isValid = true;
            // Example: "Battery.Check.D0301=Failed" splits into Battery, Check, D0301 and Failed.
            // RemoveEmptyEntries means doubled separators such as ".." add no empty parts.
            string[] eInfoArray = line.Split(splitRules, StringSplitOptions.RemoveEmptyEntries);

            if (eInfoArray.Length != 4)
            {
                Logger.Error("LoadErrorInjectionData : Config: [" + line + "] Error injection data is in incorrect format" + Environment.NewLine);
                return null;
            }

            // This is to handle the carriage return in the end of each setup
            eInfoArray[3] = eInfoArray[3].Trim();

            // A Passed line yields no entry and logs nothing. Since it never reaches
            // errorInjectionData, it does not block a later line with a different result for the
            // same test.
            if (string.Equals(eInfoArray[3], "Passed", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            eInfoArray[0] = eInfoArray[0].Trim();
            // Parsing ignores case after trimming, so " battery" matches Battery. A failed parse
            // only marks the line invalid, so the later checks still run and log their own
            // problems.
            if (!Enum.TryParse(eInfoArray[0], true, out CommodityType commodity))
            {
                Logger.Debug($"LoadErrorInjectionData : Config: [{line}] Invalid commodity type configured {eInfoArray[0]}{Environment.NewLine}");
                isValid = false;
            }

            // The return value is ignored: an unrecognised result text still produces an entry,
            // with Result left at the enum's default value.
            Enum.TryParse(eInfoArray[3], true, out Result result);

            ErrorInjectionInfo eInfo = new ErrorInjectionInfo()
            {
                Commodity = commodity,
                TestName = eInfoArray[1].Trim(),
                ErrorCode = eInfoArray[2].Trim(),
                Result = result
            };

            // Compared against entries from earlier lines of the same pass, using the dictionary's
            // default case-sensitive string comparer, so "Check" and "check" count as different
            // tests.
            if (errorInjectionData.ContainsKey(eInfo.TestName))
            {
                Logger.Error("LoadErrorInjectionData : Config: [" + line + "] Only one Fail case can be configured per TestName" + Environment.NewLine);
                isValid = false;
            }

            // An Unknown commodity skips the code check, so any error code is accepted for it.
            if (commodity != CommodityType.Unknown && !_commodityErrorCodes[commodity].Contains(eInfo.ErrorCode))
            {
                Logger.Error("LoadErrorInjectionData : Config: [" + line + "] Invalid error code is configured for this script" + Environment.NewLine);
                isValid = false;
            }

            // Every check runs before this point, so one bad line can log several distinct
            // problems.
            if (!isValid)
            {
                return null;
            }
            return eInfo;
        }

    }
}
