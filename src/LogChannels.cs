/*
 * Registers named log channels with Logger and keeps their returned indices in static fields,
 * which callers pass as the channel argument. The static constructor fills every field the first
 * time any of them is read. Networking is not registered under its own name; it shares Online's
 * index, so both print the "[Online]" prefix.
 */
using UnityEngine;

public static class LogChannels
{
    public static int GameLogic;
    public static int Online;
    public static int AI;
    public static int IO;
    public static int Render;
    public static int Menus;
    public static int Networking;
    public static int Cutscenes;
    public static int Vehicles;
    public static int Sound;
    public static int SetupInfo;
    public static int Animation;

    public static int Steam;
    public static int PSVita;
    public static int XboxOne;
    public static int PS4;
    public static int UWP;
    public static int WiiU;
    public static int Switch;

    static LogChannels()
    {
        GameLogic = Logger.RegisterLogChannel("GameLogic");
        Online = Logger.RegisterLogChannel("Online");
        // Alias: reuses the index just returned for "Online".
        Networking = Online;
        AI = Logger.RegisterLogChannel("AI");
        IO = Logger.RegisterLogChannel("IO");
        Render = Logger.RegisterLogChannel("Render");
        Menus = Logger.RegisterLogChannel("Menus");
        Cutscenes = Logger.RegisterLogChannel("Cutscenes");
        Vehicles = Logger.RegisterLogChannel("Vehicles");
        Sound = Logger.RegisterLogChannel("Sound");
        SetupInfo = Logger.RegisterLogChannel("SetupInfo");
        Animation = Logger.RegisterLogChannel("Animation");
        Steam = Logger.RegisterLogChannel("Steam");
        PSVita = Logger.RegisterLogChannel("PSVita");
        XboxOne = Logger.RegisterLogChannel("XboxOne");
        PS4 = Logger.RegisterLogChannel("PS4");
        UWP = Logger.RegisterLogChannel("UWP");
        WiiU = Logger.RegisterLogChannel("WiiU");
        Switch = Logger.RegisterLogChannel("Switch");
    }
}
