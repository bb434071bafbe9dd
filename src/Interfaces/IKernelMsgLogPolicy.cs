/*
 * Declares the policy contract holding one setting: how many days kernel message log records are
 * retained.
 */
namespace Torritix.TrustedDevice.Agent.Plugin.KernelMsgLog.Interfaces
{
    public interface IKernelMsgLogPolicy
    {
        #region Policy Objects

        uint KernelMsgLogRetentionPeriodInDays { get; set; }

        #endregion
    }
}
