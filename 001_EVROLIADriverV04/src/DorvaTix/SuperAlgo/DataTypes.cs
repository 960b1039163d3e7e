using AlgoFoundation;
using Newtonsoft.Json;

namespace DorvaTix.SuperAlgo
{
    /// <summary>
    /// This enum defines the default configurable device selections.
    /// </summary>
    public enum SelectedDevice
    {
        /// <summary>
        /// Macronix opcodes, sent as the SPI command byte.
        /// </summary>
        Macronix = 1,
        Winbond = 2,
        Issi = 3,
        NoDevice = 0x100,
    }

    /// <summary>
    /// Macronix register commands.
    /// </summary>
    public enum eAlgoMcxCmd
    {
        WRSR = 0x01,
        RDSR = 0x05,
        WREN = 0x06,
        RDCR = 0x15,
        RDSCUR = 0x2B,
        WRGSR = 0x2F,
    }

    /// <summary>
    /// ISSI register commands.
    /// </summary>
    public enum eAlgoIssiCmd
    {
        /// <summary>
        /// Some values repeat Macronix opcodes with another meaning: 0x15 is WRAB here but RDCR
        /// there, so the two enums must not be mixed.
        /// </summary>
        WRSR = 0x01,
        RDSR = 0x05,
        WREN = 0x06,
        RDAB = 0x14,
        WRAB = 0x15,
        WRFR = 0x42,
        RDFR = 0x48,
        WRRR = 0x65,
        WEAR = 0x85,
    }

    /// <summary>
    /// Device info payload: number of objects, device info and enable control.
    /// </summary>
    public class DriverSubDevice<T1, T2, T3>
    {
        public DriverSubDevice(T1 numObjects, T2 deviceInfo, T3 enableControl)
        {
            NumObjects = numObjects;
            DeviceInfo = deviceInfo;
            EnableControl = enableControl;
        }

        [JsonProperty("numobjects")]
        public T1 NumObjects { get; }

        /// <summary>
        /// Key spelled "DevicInfo", as in the anonymous object CollectDeviceInfo serializes; keep
        /// both alike so the JSON keys match.
        /// </summary>
        [JsonProperty("DevicInfo")]
        public T2 DeviceInfo { get; }

        /// <summary>
        /// Has no attribute, so it serializes as "EnableControl".
        /// </summary>
        public T3 EnableControl { get; }
    }

    /// <summary>
    /// Device info value, such as the unique ID.
    /// </summary>
    public class Status<T>
    {
        public Status(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public class DeviceInfo
    {
    }

    public class AlgoInfo
    {
    }
}
