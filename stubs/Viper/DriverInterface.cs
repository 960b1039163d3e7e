// Stand-in for the programming system's SDK (DataIO.Viper.DriverInterface.Driver):
// the interfaces, attributes and types the algorithms are written against.
// Only the members the algorithms and the host stand-in call are here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver;

public interface IOperation
{
    string Name { get; }
    bool Optional { get; }
    bool Enabled { get; set; }
    bool ModifiesDevice { get; }
    bool Validate(Collection<DriverValidationError> errors);
    bool Test(Collection<DriverValidationError> errors);
    string Get(string msg);
    string Put(string cmd);
}

public interface IRun : IOperation
{
    bool RunSerial { get; }
    void Run();
    byte[] GetData(byte[] dat);
    byte[] PutData(byte[] dat);
}

public interface ISliceOperation : IOperation
{
    long SliceSize { get; }
}

public interface IConsumeData : ISliceOperation
{
    void BeginRange(IMemoryRegion region, long startSliceIndex);
    void BeginWrite(IMultiSlice slice);
    void EndWrite(IMultiSlice slice);
    void EndRange();
}

public interface IConsumeDataV3 : IConsumeData
{
    void EndRange(int[] rangeCrc);
}

public interface IRepeatDataV3 : IConsumeDataV3
{
    long RepeatLength { get; set; }
    byte[] RepeatData { get; set; }
}

public interface IProduceData : ISliceOperation
{
    void BeginRange(IMemoryRegion region, long startSliceIndex);
    void Read(IMultiSlice dataSlice);
    void EndRange();
}

public interface IProduceDataV3 : IProduceData
{
    void EndRange(int[] rangeCrc);
}

public interface IMemoryRegion
{
    string Name { get; }
    long SliceSizeBytes { get; }
    long NumberOfSlices { get; }
    IDictionary<string, string> Features { get; }
}

public interface IMultiSlice
{
    long SliceOffset { get; }
    long NumberOfSlices { get; }
    long Length { get; }
    byte[] Data { get; }
}

/// <summary>What the host asks of a driver it has loaded.</summary>
public interface IDriverV3
{
    ulong DriverId { get; }
    List<string> PartNames { get; }
    List<uint> AdapterIds { get; }
    IList<IMemoryRegion> MemoryRegions { get; }
    IRun PowerUp { get; }
    IRun PowerDown { get; }
    Enum JobProcessEnum { get; set; }
    Enum JobBceProcessEnum { get; set; }
    event SentriXCallback SentrixProcessData;
    void Init();
    bool Validate(ref Collection<DriverValidationError> errors);
    string CollectDeviceInfo();
    string GetAlgorithmPackageFileName();
}

public interface IDriverOperationQueue
{
    Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
}

public class DriverOperation
{
    public DriverOperation(DriverOperationType type, IOperation operation, int[] regions = null)
    {
        Type = type;
        Operation = operation;
        Regions = regions;
    }

    public DriverOperationType Type { get; }
    public IOperation Operation { get; }
    public int[] Regions { get; }
}

public enum DriverOperationType
{
    RunOperation,
    BeforeCheckErase,
    Erase,
    AfterCheckErase,
    Program,
    Verify,
    Read,
    Digest
}

public enum ExecutionFlowType
{
    Program,
    Read
}

public class DriverValidationError
{
    public DriverValidationError(int code, string message)
    {
        Code = code;
        Message = message;
    }

    public int Code { get; }
    public string Message { get; }
}

public interface IHardware
{
    IRegister GetRegister(int index);
}

public interface IRegister
{
    uint Read();
    void Write(uint command);
    void WriteBitMask(uint value, int bitOffset, int bitCount);
}

public interface IDut
{
    int Id { get; }
}

public interface IDutData
{
    void ReadFromDut(int dutId, byte[] data);
    void WriteToDuts(int[] dutIds, byte[] data, int length);
}

public interface IHardwareControl
{
    List<IPinResource> PinResources { get; }
    void VccPowerUp(IDut dut, float voltage);
    void VioPowerUp(IDut dut, float voltage);
    void VccPowerDown(IDut dut);
    void VioPowerDown(IDut dut);
    void SetOCLimits(int mAVccLimit, int mAVioLimit);
    List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins);
    void SetDutDisplay(IDut dut, DutState state);
    bool IsDutEmpty(IDut dut);
}

public interface IPinResource
{
    string PinName { get; }
    void SetPin(IDut dut, IHardwareControl control, bool value);
    bool ReadPin(IDut dut, IHardwareControl control);
}

public enum DutState
{
    Fail
}

public enum spiApiResponseStatus
{
    Success
}

public class DeviceManufacturer
{
    public DeviceManufacturer(string name, string identifier, int jedecId)
    {
        ManufacturerIdentifier = identifier;
    }

    public string ManufacturerIdentifier { get; }
}

public interface IDriverVersioning
{
    string FpgaId { get; }
}

public interface IDriverPerformance
{
}

public enum DriverReleaseStatus
{
    FlightApplicationTested
}

public enum DriverFamilyFlag
{
    STANDARD_PARALLEL_FLASH
}

public class MemoryRange
{
}

public delegate byte[] SentriXCallback(int dutId, string pluginId, string operation, byte[] input);

public enum ConfigurationAccess
{
    NONE,
    N_READ_N_WRITE,
    N_READ_DUT_W,
    N_READ_PAR_W,
    PAR_READ_PAR_W,
    DUT_READ_N_WRITE,
    Execute,
    PersonalityRead,
    ReadOnly,
    ReadWrite
}

public enum ConfigurationPresentation
{
    ButtonListView,
    DataDeviceSecurityForm,
    HexString,
    Hexadecimal,
    Message,
    Serial
}

public enum Condition
{
    EqualTo
}

/// <summary>A setting the host shows and lets the user change.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class Configurable : Attribute
{
    public Configurable(ConfigurationAccess access)
    {
        Access = access;
    }

    public Configurable(string name, ConfigurationAccess access = ConfigurationAccess.NONE, string description = null,
        ConfigurationPresentation presentation = default)
    {
        Access = access;
        Description = description;
        Presentation = presentation;
    }

    public ConfigurationAccess Access { get; set; }
    public string Description { get; set; }
    public ConfigurationPresentation Presentation { get; set; }
}

[AttributeUsage(AttributeTargets.Property)]
public class DependentConfigurable : Attribute
{
    public DependentConfigurable(string dependsOn, Condition condition, object value)
    {
    }
}

[AttributeUsage(AttributeTargets.Property)]
public class SecurityConfigurable : Configurable
{
    public SecurityConfigurable(string name, ConfigurationAccess access, string description, ConfigurationPresentation presentation)
        : base(name, access, description, presentation)
    {
    }
}

/// <summary>Names the enum whose members the host offers as the choices of a job setting.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class ProcessAttributes : Attribute
{
    public ProcessAttributes(string name, string description, Type choices)
    {
        Choices = choices;
    }

    public Type Choices { get; }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class MemoryRegion : Attribute
{
    public MemoryRegion(string name)
    {
    }
}
