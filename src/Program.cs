/*
 * Checks the argument count, then passes all four arguments to KaiHu.yjkh.
 */
using System;


namespace assmb1
{
    internal class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: assmb1 <name> <cardType> <card> <photo>");
                return;
            }

            // int.Parse throws if the second argument is not an integer.
            KaiHu.yjkh(args[0], int.Parse(args[1]), args[2], args[3]);
        }
    }
}
