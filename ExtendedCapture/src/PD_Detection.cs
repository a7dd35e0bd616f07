/*
 * Runs an external Python script as a child process to get a noise verdict and a level for a data
 * file. IPdNoiseCheck defines the call. PythonWrapper builds a command line from the script path,
 * the three integers and the data file, quoting both paths with QuoteArgument. It then reads the
 * error stream, throws if it holds any text, and parses standard output.
 */
using System;
using System.Globalization;
using System.Text;

namespace ExtendedCapture
{
    public interface IPdNoiseCheck
    {
        Tuple<bool, float> GetPdNoise(int sampleRate, int gain, int cal, string dataFile);
    }

    public class PythonWrapper : IPdNoiseCheck
    {
        private const string _defaultScriptName = "analyze.py";
        
        public bool IsPythonScriptAvailable
        {
            // Relative script paths resolve against the process's current directory.
            get => System.IO.File.Exists(_scriptName);
        }
        
        public PythonWrapper(string executable = "python.exe") : this(executable, _defaultScriptName)
        { }
        private readonly string _pythonExecutableName = "python.exe";
        private readonly string _scriptName = "PD_noise_check.py";
        public PythonWrapper(string executable, string script)
        {
            _pythonExecutableName = executable;
            _scriptName = script;
        }

        public Tuple<bool, float> GetPdNoise(int sampleRate, int gain, int cal, string dataFile)
        {
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
            psi.FileName = _pythonExecutableName;
            psi.Arguments = string.Format(
                    @"{0} {1} {2} {3} {4}", QuoteArgument(_scriptName),
                    sampleRate, gain, cal, QuoteArgument(dataFile));
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            string output, error;
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(psi))
            using (System.IO.StreamReader reader = process.StandardOutput)
            {
                // Standard error is read before standard output, and any text on it becomes the
                // exception message, so the output is not parsed in that case.
                error = process.StandardError.ReadToEnd();
                if (!string.IsNullOrEmpty(error))
                {
                    throw new Exception(error);
                }

                output = reader.ReadToEnd();
            }
            // The script output must be two comma-separated fields, a boolean then a float with a
            // dot as its decimal point, for example "True,0.42".
            string[] values = output.Split(',');
            // Fields after the second are ignored, and fewer than two fields throw.
            return new Tuple<bool, float>(bool.Parse(values[0]), float.Parse(values[1], CultureInfo.InvariantCulture));
        }

        private static string QuoteArgument(string value)
        {
            if (value == null)
            {
                return "\"\"";
            }
            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes only need escaping before a quote: for a\"b, the one pending
                // backslash becomes three, giving "a\\\"b".
                builder.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                builder.Append(ch);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped, so C:\d\
            // becomes "C:\d\\".
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }
}
