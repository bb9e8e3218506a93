using System;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The start: runs the player loop and reads typed commands from standard input, which stand for the scene
    /// editor and for the user's input (see README). Debug.Log goes to standard output. A run that does not begin with
    /// editor lines (new/asset/set) is the application: its first scene is loaded (AppScene).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Debug.Output = Console.Out;
            Engine.Reset();
            var interpreter = new Interpreter(Console.Out) { Echo = Console.IsInputRedirected, StartsApp = true };
            interpreter.Run(Console.In);
            return 0;
        }
    }
}
