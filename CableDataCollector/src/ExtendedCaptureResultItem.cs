/*
 * plain settable record of one channel's capture outcome, holding trigger channel, detection flag,
 * noise level and filter name.
 */
namespace CableDataCollector
{
    public class ExtendedCaptureResultItem
    {
        public bool ExtendedCaptureRequired { get; set; }
        public int Channel { get; set; }
        public int TriggerChannel { get; set; }
        public bool PdDetected { get; set; }
        public float NoiseLevel { get; set; }
        public string Filter { get; set; }

        public ExtendedCaptureResultItem()
        {
            // a new item starts with no extended capture needed; other values keep defaults of 0,
            // false or null.
            this.ExtendedCaptureRequired = false;
        }
    }
}
