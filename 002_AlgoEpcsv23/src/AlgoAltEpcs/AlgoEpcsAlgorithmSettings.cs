/*
 * Settings shared by every EPCS operation, extending the standard SPI settings with a reference to
 * the owning driver and two status register bytes that start at 0x00.
 */
using AlgoApi;
using DorvaTix;
using DorvaTix.StdOperations;
using DataIO.Logger;

namespace AlgoAltEpcs
{
    public class AlgoEpcsAlgorithmSettings : StdSpiAlgorithmSettings
    {
        public AlgoEpcs Ref;

        public byte EpcsStatusRegisterDefault;
        public byte EpcsStatusRegisterMask;

        public AlgoEpcsAlgorithmSettings(AlgoEpcs classRef)
        {
            Ref = classRef;

            EpcsStatusRegisterDefault = 0x00;
            EpcsStatusRegisterMask = 0x00;
        }
    }
}
