// Stand-in for the programming system's SDK (AlgoFoundation): error codes, makers and
// the version records an algorithm reports to the host.
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation;

public enum ErrorCodes
{
    AlgoError = 1,
    AlgoVerifyError,
    ApiParameter,
    BlankCheckFail,
    BlankCheckFailed,
    ConfigurationMisMatch,
    DriverOperationError,
    ERROR_OUT_OF_BOUNDS,
    EraseFailed,
    ExecutionError,
    FailedSetVoltages,
    FailedVerify,
    Failure,
    FlashEraseError,
    I2cReadFailure,
    IdCheckFailed,
    InvalidAlgoInitialization,
    InvalidParameter,
    InvalidParameterValue,
    InvalidSettings,
    NullReference_InInitHwForDut,
    NullUnexpectedParm,
    OperationFailed,
    PatgenFailure,
    QspiConfiguration,
    StatusRegisterConfigurationError,
    UnknownError,
    VerificationFailed,
    VerifyFailed
}

public static class ManufacturerList
{
    public static readonly DeviceManufacturer Custom = new DeviceManufacturer("Custom", "CUSTOM", 0);
    public static readonly DeviceManufacturer Altera = new DeviceManufacturer("Altera", "ALTERA", 0);
}

public class AlgoVersioning : IDriverVersioning
{
    public AlgoVersioning(string fpgaId)
    {
        FpgaId = fpgaId;
    }

    public string FpgaId { get; }
}

public class AlgoPerformance : IDriverPerformance
{
}
