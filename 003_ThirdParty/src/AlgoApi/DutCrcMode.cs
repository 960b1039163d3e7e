/*
 * Socket CRC modes; SetCrcLoadValue maps each to a different control field code.
 */
namespace AlgoApi
{
    public enum DutCrcMode
    {
        DisableSocketCrcEngine = 0,
        CrcOnRead = 1,
        CrcOnWrite = 2,
        CrcOnReadBufferMode = 3,
        CrcOnWriteBufferMode = 4
    }
}
