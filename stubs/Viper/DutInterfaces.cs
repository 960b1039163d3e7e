// Stand-in for the programming system's SDK (DataIO.Viper.DriverInterface): how the
// host hands a socket to an algorithm and asks for the in-socket tests.
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverInterface;

public interface IDutFpga
{
    void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData);
}

public interface IDutDeviceInSocketTests
{
    bool DoContinuityTest();
    bool DoEmptySocketTest();
}
