/*
 * Votes on digit readings across video frames: a number is accepted once three distinct frames
 * agree, and any disagreement blocks it permanently.
 */
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace TrackPixel
{
    // Vote across flicker
    public sealed class FrameConsensus
    {
        readonly HashSet<long> seen = new();
        string number;
        public bool Conflict { get; private set; }
        public int Count { get; private set; }
        public string Accepted => Conflict || Count < 3 ? null : number;
        public void Observe(long frame, string reading)
        {
            // Repeated frames and readings other than one to four digits are dropped without being
            // counted.
            if (!seen.Add(frame) || !Regex.IsMatch(reading, "^[0-9]{1,4}$")) return;
            if (number != null && number != reading) Conflict = true;
            else { number = reading; Count++; }
        }
    }
}
