using System;
using System.Web.Script.Serialization;

namespace FennoNo
{
    internal static class Program
    {
        static void Main()
        {
            // Progress runs one past the last step, which has no label.
            var result = Scanner.Run(i => { if (i < Scanner.Steps.Length) Console.WriteLine(Scanner.Steps[i]); });
            Console.WriteLine(new JavaScriptSerializer().Serialize(result.Report));
            Console.WriteLine("serial_hash: " + result.SerialHash);
            foreach (var kv in result.Local) Console.WriteLine(kv.Key + ": " + kv.Value);
        }
    }
}
