/*
 * Holds one indexed sequence frame with its timestamp and file.
 */
using System.Collections.Concurrent;

namespace TrackPixel;

public record SequenceFrame(long Index, DateTimeOffset Time, string File);
