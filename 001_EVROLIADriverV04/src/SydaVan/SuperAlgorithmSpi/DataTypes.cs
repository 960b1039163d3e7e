using AlgoFoundation;

namespace DorvaTix.SuperAlgo
{
    /// <summary>
    /// This enum defines the default configurable device selections.
    /// </summary>
    public enum SelectedDevice
    {
        Macronix = 1,
        Winbond = 2,
        Issi = 3,
        NoDevice = 0x100,
    }
}
