// Example: the RegistryInfo library as a game client uses it, reading the app player's ports and
// GPS values and choosing the GPS source. Run as the README says.
using System;
using Simulator;

public static class RegistryInfoExample
{
    public static void Main()
    {
        RegistryInfo info = new RegistryInfo("BrilaLix_nt2_dt");
        Console.WriteLine("App player version: " + info.Version + " in " + info.InstallDir);
        Console.WriteLine("Frontend port: " + info.FrontendServerPort + ", agent port: " + info.AgentServerPort);
        info.GpsSource = 1;
        Console.WriteLine("GPS source: " + info.GpsSource + ", mode: " + info.GpsMode
            + ", position: " + info.GpsLatitude + " " + info.GpsLongitude);
    }
}
