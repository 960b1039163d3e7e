namespace AlgoApi
{
    /// <summary>
    /// The AlgoFpgaApiv04 calls, beside those of IAlgoApi, that operations make through the interface.
    /// </summary>
    public interface IAlgoFpgaV04 : IAlgoApi
    {
        spiApiResponse EraseDevice(
           SQspiCommandParameters command,
           uint numberOfPages,
           uint pageLength,
           uint address,
           uint pageSizeInc
           );

        spiApiResponse WriteCmdFifoData(
           SQspiCommandParameters command,
           uint address,
           byte[] data,
           bool doWren,
           bool doCheck
           );

        /// <summary>
        /// dataBytes is an out parameter, so every implementation must assign it, even on a failed
        /// read.
        /// </summary>
        spiApiResponse ReadDataFifo(
           SQspiCommandParameters command,
           uint address,
           uint numberOfPages,
           uint pageSize,
           out byte[] dataBytes
           );
    }
}
