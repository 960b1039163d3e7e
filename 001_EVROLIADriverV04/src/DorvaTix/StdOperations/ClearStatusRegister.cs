/*
 * Writes one byte to the device status register and reads it back to confirm the write took. Run
 * sends a write-status command (opcode 0x01) carrying the byte given to the constructor. A failed
 * write throws straight away. Otherwise Run reads one byte back through ReadSpecialData and throws
 * when that byte differs from the value written.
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
public class ClearStatusRegister : IRun, IOperation
{
    /// <summary>
    /// Interface to API. (Note: uses SPI API).
    /// </summary>
    private IAlgoApi _api;
    private StdSpiAlgorithmSettings _parms;
    private byte _clearValue;

    /// <summary>
    /// Needed for ViPER Logger- see DAIO Logger
    /// </summary>
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    public bool Optional => true;
    public string Name => "Clear Device Register";
    public bool ModifiesDevice => true;
    public bool RunSerial => false;
    public bool Enabled { get; set; }


    /// <summary>
    /// clearValue defaults to 0. The same byte is both written and expected on read-back, so
    /// passing a non-zero value turns this into a set-and-check.
    /// </summary>
    public ClearStatusRegister(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parms, byte clearValue = 0)
    {
        _api = api;
        _parms = parms;
        Enabled = true;
        _clearValue = clearValue;
    }

    public void Run()
    {
        SQspiCommandParameters clearRegisterCommandParameters =
            new SQspiCommandParameters("Write Status Register", 0x01, 1, 1, 1, 0x1, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
        
        spiApiResponse registerResponse = _api.WriteRegister(clearRegisterCommandParameters, _clearValue, 1);
        
        // A failed write stops here, before the read-back, so the mismatch check only runs after a
        // write the API reported as good.
        if (registerResponse.Fail)
            throw new ViperException(ErrorCodes.AlgoError, $" Failed to write Status Register - Status: {registerResponse.ResponseValue:X}  ");
        
        apiResponseDetails readResponse;
        readResponse = _api.ReadSpecialData(0x5, 1, 10, 0);
        // Only the first returned byte is compared, and all eight bits of it must equal
        // _clearValue, or the error reports both values in hex.
        if(_clearValue != readResponse.ResponseData[0])
            throw new ViperException(ErrorCodes.AlgoError, $"Status Register - Bit:[7-0] - Expected:0x{_clearValue:X} - Actual:0x{readResponse.ResponseData[0]:X} ");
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
