/*
 * Two result holders: apiResponseDetails carries a status and data bytes; spiApiResponse carries a
 * fail flag, a numeric value and a message.
 */
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoApi
{
    public class apiResponseDetails
    {
        public spiApiResponseStatus Status { get; set;}
        public byte[] ResponseData { get; set; }
    }

    public class spiApiResponse
    {
        public bool Fail { get; set; }
        public uint ResponseValue { get; set; }
        public string ResponseString { get; set; }
    }
}
