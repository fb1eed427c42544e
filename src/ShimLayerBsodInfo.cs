/*
 * Collects bug-check records and BIOS IQ event records for the current client app, using an
 * injected app-crash enumerator that fills static collections on ShimLayerHelper rather than
 * returning data. Both public methods follow the same sequence: check SDK status, register a
 * per-client key in the shared task list under a lock, start a heartbeat timer, run the
 * enumeration, then unregister, dispose the timer and rethrow any captured failure. The bug-check
 * path turns each entry of _enumDataSA into a BsodData and attaches one troubleshooting step
 * looked up by bug-check code in a per-instance map. The BIOS IQ path keeps the events from
 * _biosIqEvents that fall in the requested window, sorted by time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Logger;


namespace Torritix.SupportAssist.Client.ShimLayer
{
    /// <summary>
    /// Each instance holds only the bug-check map and the enumerator. The task list, its lock and
    /// both result collections are static on ShimLayerHelper, so separate instances still block
    /// each other per client key and read and write the same results.
    /// </summary>
    public class ShimLayerBsodInfo : IShimLayerBsodInfo
    {
        /// <summary>
        /// Logger instance
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(ShimLayerBsodInfo));
        /// <summary>
        /// Keyed by bug-check code as an unsigned 32-bit value. Each value is a list read by
        /// position: index 0 is the tip message and index 2 onward are script names. Index 1 is
        /// never read in this class. It is built once per instance and never changed after
        /// construction.
        /// </summary>
        private readonly Dictionary<uint, List<string>> _bsodScriptMap;
        /// <summary>
        /// A get-only auto-property, so it can be set only in the constructor. Both public methods
        /// call EnumerateRequiredType on it.
        /// </summary>
        private IShimLayerAppCrash _shimLayerAppCrash { get; }
        /// <summary>
        /// Initializes a new instance of the <see cref="ShimLayerBsodInfo"/> class.
        /// </summary>
        public ShimLayerBsodInfo(IShimLayerAppCrash shimLayerAppCrash)
        {            
            // The collection initializer calls Add for every entry, so a duplicate key would throw
            // ArgumentException and no instance could be constructed. Lookups match the code
            // exactly. For example, 0x400000AD is 1073741997 in decimal, so a record with code
            // 0xAD (173) finds no entry, because 0xAD is not a key. To cover a new code, add a
            // line with at least the tip at index 0 and any scripts from index 2 on.
            _bsodScriptMap = new Dictionary<uint, List<string>>
            {
                { 0x1, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x2, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x3, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x4, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x5, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x6, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x7, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x8, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x9, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xA, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xB, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xC, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xD, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xE, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xF, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x10, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x11, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x12, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x13, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x14, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x15, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x16, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x17, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x18, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x19, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x1A, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x1B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x1C, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x1D, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x1E, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x1F, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x20, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x21, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x22, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x23, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x24, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x25, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x26, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x27, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x28, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x29, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x2A, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x2B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x2C, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x2D, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x2E, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x2F, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x30, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x31, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x32, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x33, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x34, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x35, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x36, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x37, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x38, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x39, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x3A, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x3B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x3C, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x3D, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x3E, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x3F, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x40, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x41, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x42, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x43, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x44, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x45, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x46, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x47, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x48, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x49, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x4A, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x4B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x4C, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x4D, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x4E, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x4F, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x50, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x51, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x52, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x53, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x54, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x55, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x56, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x57, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x58, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x59, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x5A, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x5B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x5C, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x5D, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x5E, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x5F, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x60, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x61, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x62, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x63, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x64, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x65, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x66, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x67, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x68, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x69, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x6A, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x6B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x6C, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x6D, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x6E, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x6F, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x70, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x71, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x72, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x73, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x74, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x75, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x76, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x77, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x78, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x79, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x7A, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x7B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x7C, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x7D, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x7E, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x7F, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x80, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x81, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x82, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x83, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x84, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x85, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x86, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x8B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x8E, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x8F, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x90, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x91, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x92, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x93, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x94, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x95, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x96, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x97, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x98, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x99, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x9A, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x9B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x9C, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x9E, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x9F, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xA0, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xA1, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xA2, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xA3, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xA4, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xA5, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xA6, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xA7, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xA8, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xA9, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xAA, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xAB, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xAC, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x400000AD, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xB1, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xB4, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xB5, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xB6, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xB7, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xB8, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xB9, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xBA, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xBB, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xBC, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xBD, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xBE, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xBF, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xC0, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xC1, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xC2, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xC3, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xC4, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xC5, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xC6, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xC7, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xC8, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xC9, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xCA, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xCB, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xCC, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xCD, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xCE, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xCF, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xD0, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xD1, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xD2, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xD3, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xD4, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xD5, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xD6, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xD7, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xD8, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xD9, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xDA, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xDB, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xDC, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xDE, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xDF, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xE0, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xE1, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xE2, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xE3, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xE4, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xE5, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xE6, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xE7, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xE8, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xE9, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xEA, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xEB, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xEC, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xED, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xEF, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xF1, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xF2, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xF3, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xF4, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xF5, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xF6, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xF7, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xF8, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xF9, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xFA, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xFB, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xFC, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xFD, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xFE, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xBFE, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xBFF, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0xFF, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x100, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x101, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x102, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x103, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x104, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x105, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x106, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x107, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x108, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x109, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x10A, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x10B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x10C, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x10D, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x10E, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x110, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x111, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x112, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x113, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x114, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x115, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x116, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x117, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x118, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x119, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x11A, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x11B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x11C, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x11D, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x11E, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x11F, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x120, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x121, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x122, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x123, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x124, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x125, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x126, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x127, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x128, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x129, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x12A, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x12B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x12C, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x12D, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x12E, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x12F, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x130, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x131, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x132, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x133, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x134, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x135, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x136, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x137, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x138, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x139, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x13A, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x13B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x13C, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x13D, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x140, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x141, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x142, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x143, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x144, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x145, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x146, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x147, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x148, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x149, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x14A, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x14B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x14C, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x14D, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x14E, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x14F, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x150, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x151, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x152, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x153, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x154, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x155, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x156, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x157, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x158, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x159, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x15A, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x15B, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x15C, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x15D, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x15E, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x15F, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x160, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x161, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x162, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x163, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x164, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x166, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x167, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x168, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x169, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x174, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x187, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x360, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x420, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } },
                { 0x20001, new List<string> { "Memory fault occurred. Scan the system.", "Run Memory Scan", "idiag.memory.basic.script" } }
            };
            // No null check is made here. A null enumerator only shows up on the first call, where
            // the resulting exception is wrapped as a data collection failure like any other
            // enumeration error.
            _shimLayerAppCrash = shimLayerAppCrash;
        }
        /// <summary>
        /// Returns one BsodData for each entry the enumeration leaves in the shared collection.
        /// Each record carries exactly one troubleshooting step. There is no await before the
        /// heartbeat timer is disposed, so the enumeration runs synchronously on the caller's
        /// thread while the timer reports progress from the thread pool.
        /// </summary>
        public async Task<IEnumerable<BsodData>> GetBsodInfoAsync(DateTime startDateTime, IProgress<int> heartBeat, CancellationToken cancellationToken)
        {
            // This runs before anything is logged or registered. If it throws, no task key is
            // added and no timer is started, so there is nothing to clean up.
            ShimLayerHelper.ValidateInstrumentationSdkStatus();
            Logger.Debug($"GetBsodInfoAsync : Get Bsod Initiated By Client App ID '{ShimLayerHelper.ClientAppId}' StartTime: {startDateTime}");
            // The same ProgressData object is passed as state to every timer tick, so the counter
            // lives for one call only and starts at zero each time.
            var progressData = new ProgressData { HeartbeatSend = heartBeat, Counter = 0 };
            // The key is a fixed prefix followed by the client id. For example, client id "App1"
            // gives "BSODInfoAsyncApp1". The BIOS IQ method uses a different prefix, so one client
            // can run both kinds of request at once but not two of the same kind.
            var processAppId = $"BSODInfoAsync" + ShimLayerHelper.ClientAppId;
            // Both public methods take this shared lock around every add and remove on the task
            // list, so the duplicate check and the registration cannot interleave with another
            // call.
            lock (ShimLayerHelper._tasksCreateLock)
            {
                // TryAdd returns false when the key is already present. In that case nothing has
                // been added, so the throw needs no undo, and the lock is released as the
                // exception leaves the block. The token is stored as the value under the key.
                if (!ShimLayerHelper._taskList.TryAdd(processAppId, cancellationToken)) {
                    // The message reuses the processAppId variable. The key itself is no longer
                    // needed, because this branch throws before any cleanup would read it.
                    processAppId = $"GetBsodInfoAsync for the AppId : \"" + ShimLayerHelper.ClientAppId + "\"  => Already Processing";
                    throw new ShimException(processAppId, ShimErrorCode.ProcessAlreadyRunning);                   
                }
            }
            // The shared enumeration results are cleared after the duplicate-request check.
            // Whatever is in them after enumeration is what this call turns into records.
            ShimLayerHelper._enumDataSA.Clear();
            // The due time of 0 makes the callback fire right away. It then repeats at the
            // configured period until the timer is disposed after enumeration. The timer starts
            // only after the duplicate check passes, so rejected calls send no heartbeat.
            Timer heartbeatTimer = new Timer(ShimLayerHelper.TimerCallback, progressData, 0, ShimLayerHelper.HeartBeatTimerConfig);
            // This holds the failure so that unregistration and timer disposal run before the
            // failure reaches the caller.
            Exception taskException = null;
            // The outer try contains only the inner try/catch. What it captures is therefore the
            // ShimException built in the inner catch, unless the logging call there itself throws.
            try
            {
                // The inner catch turns any enumeration failure, including a cancellation
                // exception raised through the token, into a ShimException with the
                // DataCollectionException code. It keeps the original message but not the original
                // type.
                try
                {
                    // The enumerator receives the start time and the token. Its results are not
                    // returned here; they are read back from ShimLayerHelper._enumDataSA after
                    // this call.
                    _shimLayerAppCrash.EnumerateRequiredType(DiscreteDataType.Bsod, startDateTime, cancellationToken);
                }
                catch (Exception ex) {
                    // ex.ToString() includes the stack trace and any inner exceptions, which the
                    // rethrown ShimException does not carry.
                    Logger.Error("GetBsodInfoAsync : Error occured while processing Discrete Inventory records." + ex.ToString()+ " ");
                    throw new ShimException(ex.Message, ShimErrorCode.DataCollectionException);
                }                

            }
            catch (Exception ex)
            {
                // Capture the exception
                taskException = ex;
            }
            // This runs on both the success path and the failure path, because the exception was
            // captured rather than allowed to escape. Without it, a single failed call would leave
            // the key registered and block every later call for this client.
            lock (ShimLayerHelper._tasksCreateLock)
            {
                // The stored token is discarded. Removing a key that is not present just returns
                // false, so this step cannot throw for a missing key.
                ShimLayerHelper._taskList.Remove(processAppId, out _);
            }
            // This is the method's first await. Disposing asynchronously waits for any callback
            // already running to finish, so no heartbeat is reported after this point, and the
            // records below are built without heartbeats.
            await heartbeatTimer.DisposeAsync();
            // Rethrow the exception to propagate to the caller
            if (taskException != null)
            {                
                // ExceptionDispatchInfo rethrows the captured object with its original stack
                // trace. By this time the key has been removed and the timer disposed, so a failed
                // call leaves no registration behind.
                ExceptionDispatchInfo.Capture(taskException).Throw();
            }
            // An empty collection means the enumeration succeeded but found nothing newer than the
            // start time. The caller then gets an empty sequence, not null.
            if (ShimLayerHelper._enumDataSA.Count == 0) {
                return Enumerable.Empty<BsodData>();
            }
            // The values below are declared outside the loop and overwritten in each iteration's
            // try block before the finally block reads them.
            List<BsodData> bsodArray = new List<BsodData>();
            string TopDriverChecksum = string.Empty;
            string TopDriverVersion = string.Empty;
            string TopDriverFriendlyName = string.Empty;
            string TopDriverImagePath = string.Empty;
            string TopDriverServiceName = string.Empty;
            List<string> BugCheckStacks = null;
            // ToList copies the Properties references before the loop starts, so a change to the
            // shared collection during the loop cannot break enumeration. Records come out in the
            // order the shared collection enumerates its entries, with no sorting.
            foreach (var properties in ShimLayerHelper._enumDataSA.Select(item => item.Value.Properties).ToList())
            {
                // Only the top-driver fields and the stack are read inside this try. A failure
                // here is logged, and the record is still added by the finally block.
                try
                {
                    // These five reads pass string.Empty as the default, so a missing top-driver
                    // field becomes an empty string in the record. The fields read in the finally
                    // block use the helper's default instead.
                    TopDriverChecksum = ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "BugCheckTopDriverChecksum", string.Empty);
                    TopDriverVersion = ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "BugCheckTopDriverVersion", string.Empty);
                    TopDriverFriendlyName = ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "BugCheckTopDriverFriendlyName", string.Empty);
                    TopDriverImagePath = ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "BugCheckTopDriverImagePath", string.Empty);
                    TopDriverServiceName = ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "BugCheckTopDriverServiceName", string.Empty);                    
                    // GetPropertyList returns an empty list when reading fails. A stored value of
                    // null gives an empty stack too, so no record keeps the stack of the previous
                    // one.
                    BugCheckStacks = new List<string>(GetPropertyList(properties, "BugCheckStack") ?? new List<string>());
                }
                catch (Exception ex)
                {
                    // The error is only logged. The loop goes on to the finally block, so even a
                    // record whose driver fields could not be read is still added.
                    Logger.Error("GetBsodInfoAsync : Error occurred while processing Discrete Inventory records." + ex.ToString() + " ");
                }
                finally
                    {
                        // Runs whether or not the try above succeeded. The parse calls accept
                        // decimal digit strings: "209" gives code 209, which is 0xD1 and is a key
                        // in the map. A parse failure here is not caught inside the loop. It ends
                        // the call, and the records built so far are not returned, but the task
                        // key and timer have already been released.
                        bsodArray.Add(new BsodData()
                        {
                            BugCheckCode = uint.Parse(ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "BugCheckCode")),
                            BugCheckString = ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "BugCheckString"),
                            BugCheckParam1 = ulong.Parse(ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "BugCheckParam1")),
                            BugCheckParam2 = ulong.Parse(ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "BugCheckParam2")),
                            BugCheckParam3 = ulong.Parse(ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "BugCheckParam3")),
                            BugCheckParam4 = ulong.Parse(ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "BugCheckParam4")),
                            BugCheckDescription = ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "BugCheckDescription"),
                            DumpFilePath = ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "DumpFilePath"),
                            BugCheckReportID = ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "BugCheckReportID"),
                            OriginalRecordId = ShimLayerHelper.GetPropertyValueOrDefault<string>(properties, "OriginalRecordId"),
                            TroubleshootingSteps = new List<TroubleshootingSteps>(),
                            BugCheckTopDriverChecksum = TopDriverChecksum,
                            BugCheckTopDriverVersion = TopDriverVersion,
                            BugCheckTopDriverFriendlyName = TopDriverFriendlyName,
                            BugCheckTopDriverImagePath = TopDriverImagePath,
                            BugCheckTopDriverServiceName = TopDriverServiceName,
                            BugCheckStack = BugCheckStacks
                        });
                    }

                    // A new step is made on every iteration, and ScriptToRun starts as an empty
                    // list. A code that is not in the map therefore still yields a step with a
                    // non-null, empty script list.
                    var troubleshootingStep = new TroubleshootingSteps
                    {
                        ScriptToRun = new List<string>()
                    };

                    // bsodArray always has at least the record added in finally. A bug-check code
                    // with no entry in the map gets a step with no tip and no script.
                    if (bsodArray.LastOrDefault() != null && _bsodScriptMap.ContainsKey(bsodArray.LastOrDefault().BugCheckCode))
                    {
                        // Every code in the map points at the same three strings, so the tip
                        // message is always the first entry, "Memory fault occurred. Scan the
                        // system.".
                        troubleshootingStep.TipMessage = _bsodScriptMap[bsodArray.LastOrDefault().BugCheckCode].ElementAt(0);

                        // The loop copies entries from index 2 up to the end of the list. For the
                        // three-entry lists in the map, i = 2 adds "idiag.memory.basic.script",
                        // and i = 3 equals Count and stops, giving one script. Because the
                        // condition tests for inequality rather than less-than, any list in the
                        // map must hold at least two entries.
                        for (int i = 2; _bsodScriptMap[bsodArray.LastOrDefault().BugCheckCode].Count != i; i++)
                        {
                            // The map lookup is repeated on every iteration. It always resolves to
                            // the same list, because the record's code does not change inside the
                            // loop.
                            troubleshootingStep.ScriptToRun.Add(_bsodScriptMap[bsodArray.LastOrDefault().BugCheckCode].ElementAt(i));
                        }
                    }

                    // Add the single troubleshooting step to the LastOrDefault() item
                    bsodArray.LastOrDefault()?.TroubleshootingSteps.Add(troubleshootingStep);
            }
           // The list is returned as IEnumerable<BsodData>. Each element corresponds to one
           // shared-collection entry read in the loop above.
           return bsodArray;
        }
        /// <summary>
        /// This follows the same registration, heartbeat and rethrow sequence as the bug-check
        /// method. Enumeration starts 60 days before startDateTime, and only events whose LogTime
        /// lies between startDateTime and endDateTime, both inclusive, are returned, sorted by
        /// LogTime.
        /// </summary>
        public async Task<BiosIqCollectionData> GetBiosIQInfoAsync(DateTime startDateTime, DateTime endDateTime, IProgress<int> heartBeat, CancellationToken cancellationToken)
        {
            // This runs before the key is registered. If it throws, nothing needs to be removed
            // from the task list.
            ShimLayerHelper.ValidateInstrumentationSdkStatus();
            Logger.Info($"GetBiosIQInfoAsync : Get BiosIQInfoAsync Initiated By Client App ID '{ShimLayerHelper.ClientAppId}' StartTime: {startDateTime}");
            // One ProgressData object is shared by every timer tick of this call, with the counter
            // starting at zero.
            var progressData = new ProgressData { HeartbeatSend = heartBeat, Counter = 0 };
            // The prefix differs from the bug-check key, so this request and a bug-check request
            // for the same client do not block each other.
            var processAppId = $"BiosIQInfoAsync" + ShimLayerHelper.ClientAppId;
            lock (ShimLayerHelper._tasksCreateLock)
            {
                // The ContainsKey test and the Add below happen under the same lock, which
                // together act like the TryAdd used in the bug-check method. Splitting them
                // outside the lock would let two calls both pass the test.
                if (ShimLayerHelper._taskList.ContainsKey(processAppId))
                {
                    // The message overwrites processAppId only on the throwing path, where the key
                    // is not needed for cleanup.
                    processAppId = $"GetBiosIQInfoAsync for the AppId : \"" + ShimLayerHelper.ClientAppId + "\"  => Already Processing";
                    throw new ShimException(processAppId, ShimErrorCode.ProcessAlreadyRunning);
                }
                // The token is stored under the key until the cleanup block removes it.
                ShimLayerHelper._taskList.Add(processAppId, cancellationToken);
            }
            // The callback fires immediately and then at every configured period until it is
            // disposed after enumeration.
            Timer heartbeatTimer = new Timer(ShimLayerHelper.TimerCallback, progressData, 0, ShimLayerHelper.HeartBeatTimerConfig);
            // This keeps the failure until the key is removed and the timer is disposed.
            Exception taskException = null;
            try
            {
                // Because clearing the shared list is inside this try as well, a failure while
                // clearing is wrapped and reported the same way as an enumeration failure.
                try
                {
                    // The shared event list is emptied after this call has registered, so the
                    // filter below sees only what this enumeration adds. In the bug-check method,
                    // by contrast, the clear happens outside the try.
                    ShimLayerHelper._biosIqEvents.Clear();
                    // For example, a startDateTime of midnight on the 61st day of a year starts
                    // the enumeration at midnight on day 1. Events from those earlier 60 days are
                    // fetched, but the window filter below drops them. If startDateTime is within
                    // 60 days of DateTime.MinValue, Subtract throws ArgumentOutOfRangeException,
                    // which is wrapped as a data collection failure.
                    _shimLayerAppCrash.EnumerateRequiredType(DiscreteDataType.BiosIqEventData, startDateTime.Subtract(TimeSpan.FromDays(60)), cancellationToken);
                }
                catch (Exception ex)
                {
                    // The full exception text, including the stack, is logged before the
                    // ShimException that keeps only the message is thrown.
                    Logger.Error("GetBsodInfoAsync : Error occured while processing Discrete Inventory records." + ex.ToString() + " ");
                    // The caller sees ShimErrorCode.DataCollectionException whatever the
                    // underlying failure was, a cancellation included.
                    throw new ShimException(ex.Message, ShimErrorCode.DataCollectionException);
                }
            }
            catch (Exception ex)
            {
                // Capture the exception
                taskException = ex;
            }

            // Like the bug-check method, this unregisters on both paths, so a failed call does not
            // leave the client blocked for later BIOS IQ requests.
            lock (ShimLayerHelper._tasksCreateLock)
            {
                // Removing a key that is not present simply returns false.
                ShimLayerHelper._taskList.Remove(processAppId, out _);
            }
            // Awaiting the disposal waits for any running callback, so no heartbeat is reported
            // after this point.
            await heartbeatTimer.DisposeAsync();
            // Rethrow the exception to propagate to the caller
            if (taskException != null)
            {
                // The ShimException is rethrown with its original stack trace, after cleanup is
                // complete.
                ExceptionDispatchInfo.Capture(taskException).Throw();
            }
            // The result is built fresh on every call. Events is set explicitly, so callers get an
            // empty list rather than null when nothing matches.
            var biosIQdata = new BiosIqCollectionData();
            biosIQdata.Events = new List<BiosIqEvent>();
            // Both bounds are inclusive, so an event stamped exactly at startDateTime or
            // endDateTime is kept. If endDateTime is earlier than startDateTime, no event matches.
            // DateTime comparison uses ticks only and ignores the Kind of the values.
            foreach (var biosIQ in ShimLayerHelper._biosIqEvents.Where(o => o.LogTime >= startDateTime && o.LogTime <= endDateTime))
            {
                // The BiosIqEvent objects are added by reference, so the result shares instances
                // with the static list that the next call clears.
                biosIQdata.Events.Add(biosIQ);
            }
            // OrderBy is a stable sort, so events with equal LogTime keep the order in which the
            // shared list held them. The list is replaced by a new sorted list.
            biosIQdata.Events = biosIQdata.Events.OrderBy(biosEvent => biosEvent.LogTime).ToList();
            // EventsStartTime is set only when at least one event falls in the window. Otherwise
            // it keeps whatever value the new BiosIqCollectionData object starts with.
            if (biosIQdata.Events.Count > 0)
            {
                // Since the list is sorted in ascending order, the first element holds the
                // earliest LogTime in the window.
                var first = biosIQdata.Events.FirstOrDefault();
                // Events inside the window can be several days after startDateTime, so this value
                // may be later than the requested start.
                biosIQdata.EventsStartTime = first == null ? DateTime.MinValue : first.LogTime;
            }
            // This is logged only on success. Failures leave through the rethrow above, before
            // this line.
            Logger.Info($"GetBiosIQInfoAsync : Get BiosIQInfoAsync completed By Client App ID '{ShimLayerHelper.ClientAppId}' StartTime: {startDateTime}");
            // The events have already been filtered to the window and sorted, and EventsStartTime
            // reflects the earliest one when any exist.
            return biosIQdata;
        }

        /// <summary>
        /// Fetch the property bag object for the provided key from the collection
        /// </summary>
        /// <param name="obj">Key value pairs of properties</param>
        /// <param name="key">Key of the property bag to be fetched</param>
        /// <returns />
        private static List<string> GetPropertyList(List<Property> obj, string key)
        {
            // Any failure, including a null list, is logged and ends with an empty list being
            // returned.
            try
            {
                // A linear scan over the bag. If obj is null, the resulting NullReferenceException
                // is caught below, and an empty list is returned.
                foreach (Property objProp in obj)
                {
                    // The comparison is the ordinal, case-sensitive string ==, and the first
                    // matching key wins when a key appears more than once. A null element in the
                    // list throws here, which ends the search with an empty list even if a later
                    // element would have matched.
                    if (objProp.Key == key)
                    {
                        // The caller gets the same list instance that is stored in the property
                        // bag.
                        return objProp.Value;
                    }
                }
            }
            catch (Exception e)
            {
                // The key is included in the message, so the log shows which property failed to
                // read. Control then falls through to return a new empty list.
                Logger.Error($"GetPropertyList : Error occured while reading {key}." + e.ToString() + " ");
            }
            return new List<string>();
        }
    }
}
