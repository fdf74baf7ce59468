namespace Quarerio.Public.TK_16L
{
    /// <summary>
    /// Gives the reason why the watchdog's owner may be late with its refresh.
    /// </summary>
    public delegate void WatchdogCauseSuspendHandler(out string cause);

    /// <summary>
    /// The watchdog that the kernel hands to a KDSM module in Init and DoWork.
    /// </summary>
    public interface ITK16_L_WatchDog
    {
        void ToggleWatchDog();
        void SetCurrentAction(string message);
        void StopWatchdog();
        WatchdogCauseSuspendHandler CauseSuspend { get; set; }
    }
}
