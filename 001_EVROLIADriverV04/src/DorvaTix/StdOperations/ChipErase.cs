/*
 * Erases the whole device over SPI when the job is a program job, and does nothing when the job
 * has no operation. Run builds a command descriptor with opcode 0xC7 and starts the erase. It then
 * collects the result from EndVerifyData and turns a failed response into a flash-erase exception.
 * The other interface members return false or null.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace DorvaTix.StdOperations;
    
[Serializable]
public class ChipErase : IRun, IOperation
{
    /// <summary>
    /// Interface to API. (Note: uses SPI API).
    /// </summary>
    private IAlgoApi _api;
    private StdSpiAlgorithmSettings _parms;

    /// <summary>
    /// Needed for ViPER Logger- see DAIO Logger
    /// </summary>
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    public bool Optional => true;
    public string Name => "Device Chip Erase";
    public bool ModifiesDevice => true;
    public bool RunSerial => false;
    public bool Enabled { get; set; }

    public ChipErase(IAlgoApi api, StdSpiAlgorithmSettings parameter)
    {
        _api = api;
        _parms = parameter;
        Enabled = true;
    }

    public void Run()
    {
        // Job types other than Program and None match no case, so they also leave the device
        // untouched.
        switch (_parms.JobOperation)
        {
            case JobOperation.Program:
                SQspiCommandParameters chipEraseCommandParameters = new SQspiCommandParameters
                    ("Chip Erase", 0xC7, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFC, 0, 0xFFFFFFFF);
                _api.EraseDevice(chipEraseCommandParameters, 1, 0x100, 0x00000000);
                // The erase outcome is read from EndVerifyData with a 20000 timeout argument, and
                // its Fail flag decides whether Run throws.
                spiApiResponse chipEraseResponse = _api.EndVerifyData(20000);
                if(chipEraseResponse.Fail)
                    throw new ViperException(ErrorCodes.FlashEraseError, string.Format(" {0} at address {1} ", chipEraseResponse.ResponseString, $"0x{0:X4}"));
                break;
            case JobOperation.None:
                return;
        }
    }
    
    public bool Validate(Collection<DriverValidationError> errors)
    {
        return false;
    }

    public virtual bool Test(Collection<DriverValidationError> errors)
    {
        return false;
    }
    public byte[] GetData(byte[] dat)
    {
        return null;
    }

    public byte[] PutData(byte[] dat)
    {
        return null;
    }

    public string Get(string msg)
    {
        return null;
    }

    public string Put(string cmd)
    {
        return null;
    }
}
