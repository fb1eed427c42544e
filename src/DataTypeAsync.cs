/*
 * Pairs a manual-reset wait handle, unsignaled at creation, with a Type and a countdown counter.
 */
using System;
using System.Threading;

namespace Torritix.SupportAssist.Client.ShimLayer

{
    internal sealed class DataTypeAsync : EventWaitHandle
    {
        public Type DataType;
        public CountdownEvent Countdown;

        internal DataTypeAsync() : base(false, EventResetMode.ManualReset)
        {
        }
    }
}
