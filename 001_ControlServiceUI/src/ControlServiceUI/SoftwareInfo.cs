/*
 * Pairs an installed executable's path with its file version.
 */
using System;

namespace ControlServiceUI;

public class SoftwareInfo
{
    public Version Version { get; set; }
    public string Path { get; set; }
}
