/*
 * Bus widths whose numeric values equal their wire count: 1, 2, 4, 8.
 */
namespace AlgoApi
{
    public enum DataBusWidth
    {
        Bit1 = 1,
        Bit2 = 2,
        Bit4 = 4,
        Bit8 = 8
    };
}
