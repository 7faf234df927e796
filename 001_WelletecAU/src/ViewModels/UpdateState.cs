/*
 * Overall update states a view model can be in, from none available to stopped.
 */
namespace Welletec.AU.ViewModels
{
    public enum UpdateState
    {
        NoAvailableUpdates,
        AvailableUpdates,
        UpdateInProgress,
        SystemIsBusy,
        UpdateStopped
    }
}
