// Stand-in for the programming system's logger (DataIO.Logger): one line to the console.
using System;

namespace DataIO.Logger;

public class DAIOLogger
{
    /// <summary>Writes the line; a message without arguments is written as it is.</summary>
    public void Info(string format, params object[] args)
    {
        Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
    }
}

public static class DAIOLogManager
{
    public static DAIOLogger GetCurrentClassLogger()
    {
        return new DAIOLogger();
    }
}
