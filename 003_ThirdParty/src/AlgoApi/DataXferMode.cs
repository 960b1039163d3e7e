/*
 * Transfer modes Sdr and Ddr, numbered 0 and 1.
 */
namespace AlgoApi
{
    public enum DataXferMode
    {
        Sdr = 0,
        Ddr = 1
    };
}
