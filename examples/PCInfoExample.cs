/*
 * Prints what each PC_Info check returns for the usage line's arguments: the first free port,
 * whether PORT is free, the local addresses, and whether SERIAL_NAME and IP_TEXT pass. A PORT that
 * is not a number, or fewer than three arguments, throws.
 */
using System;
using PCInfo_Library;

namespace Examples
{
    // pcinfo PORT SERIAL_NAME IP_TEXT
    static class PCInfoExample
    {
        public static void Run(string[] args)
        {
            Console.WriteLine("Get_FirstAvailable_Port: " + PC_Info.Get_FirstAvailable_Port());
            Console.WriteLine("IsInterNetPort_Available(" + args[0] + "): " + PC_Info.IsInterNetPort_Available(int.Parse(args[0])));
            Console.WriteLine("Get_LocalIPAddresseds: " + PC_Info.Get_LocalIPAddresseds());
            Console.WriteLine("SerialPortAvailable(" + args[1] + "): " + PC_Info.SerialPortAvailable(args[1]));
            Console.WriteLine("IsMatchIPAddress(" + args[2] + "): " + PC_Info.IsMatchIPAddress(args[2]));
        }
    }
}
