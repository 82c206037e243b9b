// Stand-in for the game's and Unity's types that the plug-in uses, which can't be had here.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine($"Error: {message}");

        public static void LogWarning(object message) => Console.WriteLine($"Warning: {message}");
    }
}

public static class Singleton<T> where T : new()
{
    public static T Instance { get; } = new();
}

public class PlayerFileManager
{
    public string fileName;
}
