// Stand-in for the programming system's SDK (DataIO.LumenX.Utilities): marks a type the host serialises.
using System;

namespace DataIO.LumenX.Utilities;

[AttributeUsage(AttributeTargets.Class)]
public class LxSerializable : Attribute
{
}
