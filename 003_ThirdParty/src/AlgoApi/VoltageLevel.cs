/*
 * Four supply voltage levels, each valued as the number in its name.
 */
namespace AlgoApi
{
    public enum VoltageLevel
    {
        Volts_12 = 12,
        Volts_18 = 18,
        Volts_25 = 25,
        Volts_33 = 33
    };
}
