/*
 * Clock speed choices: Off, then 48 kHz up to 50 MHz.
 */
namespace AlgoApi
{
    public enum ClockFrequency
    {
        Off,
        Khz48,
        Mhz1,
        Mhz2,
        Mhz4,
        Mhz6,
        Mhz8,
        Mhz12,
        Mhz25,
        Mhz50
    };
}
