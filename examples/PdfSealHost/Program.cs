/*
 * Each call is looked up by name on PDFSealCtrl_Interface and invoked on one shared
 * PdfSealInterface instance, so state set by one call is seen by the next. String arguments are
 * converted to the parameter types with the invariant culture.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using PdfSealCtrl;

namespace PdfSealHost
{
    /// <summary>
    /// Does the host page's part: creates PdfSealInterface and calls the Infosec_… methods named on
    /// the command line, each with its arguments (calls are separated by "--"), printing the result
    /// and every ref value.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: PdfSealHost.exe Infosec_Method [arg ...] [-- Infosec_Method [arg ...]] ...");
                return 1;
            }
            PdfSealInterface ctrl = new PdfSealInterface();
            for (int start = 0; start < args.Length; start++)
            {
                // A call's arguments run up to the next "--" or to the end; for "A 5 -- B", A gets
                // start 0 and end 2.
                int end = Array.IndexOf(args, "--", start);
                if (end < 0) end = args.Length;
                MethodInfo method = typeof(PDFSealCtrl_Interface).GetMethod(args[start]);
                if (method == null)
                {
                    Console.WriteLine("no such method: " + args[start]);
                    return 1;
                }
                ParameterInfo[] ps = method.GetParameters();
                // Arguments beyond the parameter count are ignored, and missing ones come from
                // Activator.CreateInstance, which is 0 for a numeric parameter.
                object[] values = ps.Select((p, i) => start + 1 + i < end
                    ? Convert.ChangeType(args[start + 1 + i], p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType, CultureInfo.InvariantCulture)
                    : Activator.CreateInstance(p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType)).ToArray();
                // Invoke writes ref results back into values, which the loop below prints.
                object result = method.Invoke(ctrl, values);
                // An int result shows in hex too, e.g. 1610616843 prints "1610616843
                // (0x6000100B)".
                Console.WriteLine(method.Name + " = " + (result is int || result is uint ? string.Format("{0} (0x{0:X})", result) : result));
                for (int i = 0; i < ps.Length; i++)
                    if (ps[i].ParameterType.IsByRef) Console.WriteLine("  " + ps[i].Name + " = " + values[i]);
                // The loop's increment then steps past the "--" itself.
                start = end;
            }
            return 0;
        }
    }
}
