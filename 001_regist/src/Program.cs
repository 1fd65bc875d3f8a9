/*
 * Blocks on a single line of console input, then exits.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices.ComTypes;


namespace regist
{
    class Program
    {
        static void Main(string[] args)
        {
            // Also returns at end of input; the text is discarded.
            Console.ReadLine();
        }
    }
}
