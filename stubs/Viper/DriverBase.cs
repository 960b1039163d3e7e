// Stand-in for the programming system's SDK (DataIO.Viper.DriverBase.Driver): the
// memory regions an algorithm offers and the operations that run on them.
using System.Collections.Generic;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver;

public class MemoryRegionV3 : IMemoryRegion
{
    public string Name { get; protected set; }
    public long SliceSizeBytes { get; protected set; }
    public long NumberOfSlices { get; protected set; }
    public IDictionary<string, string> Features { get; protected set; }
    public List<ISliceOperation> Operations { get; } = new List<ISliceOperation>();
    public List<ISliceOperation> BlankCheckOperation { get; } = new List<ISliceOperation>();
}

public class MemoryRegionV4 : MemoryRegionV3
{
    public MemoryRegionV4(string name, long numberOfSlices, long sliceSizeBytes, long startAddress, byte blankValue,
        long programPageSize, bool readOnly, int flags, IDictionary<string, string> features)
    {
        Name = name;
        NumberOfSlices = numberOfSlices;
        SliceSizeBytes = sliceSizeBytes;
        Features = features;
    }
}
