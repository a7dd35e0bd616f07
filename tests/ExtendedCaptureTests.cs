/*
 * Checks PythonWrapper.GetPdNoise, which runs the PD_noise_check.py script on a waveform CSV and
 * returns whether PD was found and the noise level. WaveformFile writes seeded random noise,
 * optionally with one tall pulse, and works out the RMS it expects the script to report. The tests
 * then check the quiet case against that value under a comma-decimal culture, check that a pulse
 * is flagged as PD, and check that a missing file throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using CableDataCollector;
using ExtendedCapture;
using Xunit;

namespace CableDataCollector.Tests
{
    public class ExtendedCaptureTests
    {
        /// <summary>
        /// One wrapper is shared by all tests, running python3 on the script copied to the output
        /// folder.
        /// </summary>
        private static readonly PythonWrapper Python = new PythonWrapper("python3", TestConfig.ApplicationFile("PD_noise_check.py"));

        /// <summary>
        /// Ten waveforms as InstrumentReader writes them, of noise between -10 and 10 counts, with
        /// a pulse of 400 counts over five samples (125 ns at 40 MHz) in the fourth when asked.
        /// </summary>
        private static string WaveformFile(bool withPulse, out double rmsCounts)
        {
            // A fixed seed makes the samples, and so the expected RMS, the same on every run.
            var random = new Random(7);
            string file = Path.Combine(TestConfig.NewFolder(), "Unfiltered_TCH1_CH1_Waveforms.csv");
            var squares = new System.Collections.Generic.List<double>();
            using (var writer = new StreamWriter(file))
            {
                for (int waveform = 0; waveform < 10; waveform++)
                {
                    // Random.Next excludes its upper bound, so samples run from -10 to 10
                    // inclusive, giving an RMS of about 6 counts.
                    int[] samples = Enumerable.Range(0, 6141).Select(i => random.Next(-10, 11)).ToArray();
                    if (withPulse && waveform == 3)
                    {
                        for (int i = 3000; i < 3005; i++) samples[i] = 400;
                    }
                    double mean = samples.Average();
                    // The RMS is taken about each waveform's own mean, so any offset in the
                    // samples does not count.
                    squares.Add(Math.Sqrt(samples.Average(s => (s - mean) * (s - mean))));
                    writer.WriteLine("1,2,6144," + string.Join(",", samples));
                }
            }
            // Sorting the ten values and averaging the 5th and 6th gives their median, so the
            // pulse waveform's larger value does not move the expected figure.
            rmsCounts = squares.OrderBy(s => s).Skip(4).Take(2).Average();
            return file;
        }

        [Fact]
        public void QuietWaveformsHaveNoPdAndTheirNoiseInMillivolts()
        {
            double rms;
            string file = WaveformFile(false, out rms);

            // The script writes a dot-decimal value, whatever the machine's culture.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German formatting uses a comma as the decimal mark, so this checks that the script's
            // dot-decimal output is still read correctly.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Tuple<bool, float> result;
            try
            {
                // 40 is the sample rate in MHz, 6 the gain in dB and 500 the microvolts per count;
                // an RMS of 6 counts gives 3 mV, divided by 10^(6/20), about 2, giving about 1.5
                // mV.
                result = Python.GetPdNoise(40, 6, 500, file);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Assert.False(result.Item1);
            // 500 uV a count, less the 6 dB gain.
            Assert.Equal(rms * 0.5 / Math.Pow(10, 6 / 20.0), result.Item2, 2);
        }

        [Fact]
        public void APulseWellAboveTheNoiseIsPd()
        {
            double rms;
            // With no gain, the 400-count pulse stands far above the noise of about 6 counts.
            Assert.True(Python.GetPdNoise(40, 0, 500, WaveformFile(true, out rms)).Item1);
        }

        [Fact]
        public void AnUnreadableFileFailsTheCheck()
        {
            // Assert.Throws needs the exact type, so the wrapper must throw a plain Exception
            // whose message names the file.
            var error = Assert.Throws<Exception>(() => Python.GetPdNoise(40, 0, 500, Path.Combine(TestConfig.NewFolder(), "missing.csv")));
            Assert.Contains("missing.csv", error.Message);
        }
    }
}
