/*
 * Takes a settings file path and one or more packed [section]key=value entries from the command
 * line and writes each one into that file, printing usage when fewer than two arguments arrive.
 */
using System;
using System.Linq;
using VDAValidationTool;

namespace IniWrite
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            if (args.Count() < 2)
            {
                Console.WriteLine("Invalid number of arguments:");
                Console.WriteLine("  arg[0] = file path");
                Console.WriteLine("  arg[1..n] = [{section}]{key}={value}");
                Console.WriteLine("      example: [DEBUG]LEVEL=5");
                return;
            }

            IniFile iniFile = new IniFile(args[0]);
            // Entries are written in command-line order, so a key given twice ends up holding its
            // last value.
            iniFile.Write(args.Skip(1).ToArray());
        }
    }
}
