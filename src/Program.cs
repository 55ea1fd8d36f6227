/*
 * Parses the arguments, runs the sign-and-zip job, and turns the outcome into an exit code, a
 * console line and an optional status file. Only SignerException is caught and mapped to its own
 * code; any other exception leaves Main uncaught.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace MelriVik.KhdSigner
{
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            // Makes code-page encodings available to Encoding.GetEncoding for the rest of the run.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Stays null when parsing throws, so WriteStatus then writes no status file.
            Options options = null;
            try
            {
                options = Options.Parse(args);
                string message = SignZipService.Run(options);
                Console.WriteLine(message);
                WriteStatus(options, ExitCode.Success, message);
                return (int)ExitCode.Success;
            }
            catch (SignerException ex)
            {
                Console.Error.WriteLine(ex.Message);
                WriteStatus(options, ex.Code, ex.Message);
                return (int)ex.Code;
            }
        }

        private static void WriteStatus(Options options, ExitCode code, string message)
        {
            if (options == null || string.IsNullOrWhiteSpace(options.StatusPath))
            {
                return;
            }
            // The numeric code goes on the first line and the message on the second, for example
            // "5" and then the message after a failed timestamp. UTF8Encoding(false) writes no
            // BOM, so the first line reads back as plain digits.
            string text = ((int)code).ToString(CultureInfo.InvariantCulture) + "\n" + message + "\n";
            File.WriteAllText(options.StatusPath, text, new UTF8Encoding(false));
        }
    }
}
