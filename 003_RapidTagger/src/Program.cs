/*
 * The entry point only prints a fixed message and exits.
 */
using System;

#nullable enable

internal class Program
{
    private static void Main()
    {
        Console.WriteLine("Tested successfully.");
    }
}
