/*
 * Upgrade states a workstation can report through ExactWorkstationMachine.UpgradeStatus.
 */
namespace Jalnoza.RegistrySettings
{
    public enum WorkstationUpgradeStatus
    {
        Idle,
        Downloading,
        Installing,
        Failed,
        Offline,
        None
    }
}
