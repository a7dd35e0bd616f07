"""Decides whether a capture's waveforms hold partial discharge (PD) and how noisy they are.

Called by ExtendedCapture.PythonWrapper as

    PD_noise_check.py sampleRate gain cal dataFile

sampleRate  the sample rate in MHz (samples per microsecond)
gain        the channel's gain in dB, -12 to 6
cal         the channel's attenuator calibration for that gain, in microvolts per ADC count
dataFile    a waveform file as InstrumentReader writes it: one waveform a line, three header
            values, then the samples as signed 12-bit ADC counts

Prints one line, "True,<noise>" or "False,<noise>": whether a PD pulse was found, and the noise
level in millivolts at the sensor, the unit of the cable types' NoiseLevel in Config.xml.

How they are measured:
- Each waveform's baseline (its mean) is removed and its noise is the RMS of what is left. The
  noise level is the median of those RMS values over the file, so that a few waveforms holding
  pulses do not raise it. Counts become millivolts at the sensor as
  counts * cal / 1000 / 10^(gain / 20): cal gives the ADC input, and the gain is taken off.
- A PD pulse is a run of samples standing more than PD_FACTOR times its waveform's RMS (and at
  least MIN_PULSE_COUNTS) away from the baseline that lasts no longer than one microsecond; a
  longer excursion is interference, not a discharge.

Nothing is printed on stderr unless the script fails; a file it cannot read fails it with a message.
"""
import math
import statistics
import sys

HEADER_LENGTH = 3
PD_FACTOR = 8.0
MIN_PULSE_COUNTS = 8
MAX_PULSE_MICROSECONDS = 1.0


def read_waveforms(data_file):
    waveforms = []
    with open(data_file) as lines:
        for line in lines:
            fields = line.strip().split(",")
            if len(fields) > HEADER_LENGTH:
                waveforms.append([int(value) for value in fields[HEADER_LENGTH:]])
    return waveforms


def has_pulse(samples, rms, max_width):
    threshold = max(PD_FACTOR * rms, MIN_PULSE_COUNTS)
    width = 0
    for sample in samples:
        if abs(sample) > threshold:
            width += 1
        else:
            if 0 < width <= max_width:
                return True
            width = 0
    return 0 < width <= max_width


def main(arguments):
    if len(arguments) != 4:
        raise ValueError("usage: PD_noise_check.py sampleRate gain cal dataFile")
    sample_rate, gain, cal = float(arguments[0]), float(arguments[1]), float(arguments[2])
    waveforms = read_waveforms(arguments[3])
    if not waveforms:
        raise ValueError("no waveforms in " + arguments[3])

    max_width = sample_rate * MAX_PULSE_MICROSECONDS
    noise_counts = []
    pd_found = False
    for waveform in waveforms:
        baseline = sum(waveform) / len(waveform)
        samples = [sample - baseline for sample in waveform]
        rms = math.sqrt(sum(sample * sample for sample in samples) / len(samples))
        noise_counts.append(rms)
        pd_found = pd_found or has_pulse(samples, rms, max_width)

    millivolts_per_count = cal / 1000.0 / math.pow(10, gain / 20.0)
    noise = statistics.median(noise_counts) * millivolts_per_count
    print("{0},{1:.3f}".format(pd_found, noise))


if __name__ == "__main__":
    try:
        main(sys.argv[1:])
    except Exception as error:
        sys.stderr.write("PD_noise_check: {0}\n".format(error))
        sys.exit(1)
