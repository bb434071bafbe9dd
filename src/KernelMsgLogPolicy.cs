/*
 * The concrete policy object that InitializePlugin requests under the name KernelMsgLogPolicy,
 * supplying the queue's retention days.
 */
using Torritix.TrustedDevice.Agent.Plugin.KernelMsgLog.Interfaces;

namespace Torritix.TrustedDevice.Agent.Plugin.KernelMsgLog
{
    public class KernelMsgLogPolicy : IKernelMsgLogPolicy
    {
        #region Properties

        public uint KernelMsgLogRetentionPeriodInDays { get; set; }

        #endregion
    }
}
