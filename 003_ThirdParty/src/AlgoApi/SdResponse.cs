/*
 * Holds a status, response bytes and a millisecond time value.
 */
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoApi
{
    public class SdResponse
    {
        public spiApiResponseStatus Status { get; set; }
        public byte[] ResponseData { get; set; }
        public long ResponseTimeMs { get; set; }        
    }
}
