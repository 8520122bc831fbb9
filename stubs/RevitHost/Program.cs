// The example host: plays Revit's part and no more, so that the add-in can start and serve here.
using System;

namespace RevitHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("RevitHost: stand-in for Revit");
            return 0;
        }
    }
}
