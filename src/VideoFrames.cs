/*
 * Receives decoded video from a LibVLC MediaPlayer through raw memory callbacks, encodes each
 * picture as a JPEG and keeps a bounded history of recent frames. LibVLC first calls VideoFormat
 * to size an aligned pixel buffer, then for each picture it calls Lock and then Unlock. Unlock
 * converts and stores the picture through Add. Around lets callers collect frames before and after
 * a trigger frame, waiting for future frames through Waiter entries that Add completes. Frame
 * history and waiters share one lock. A separate semaphore keeps the buffer to one picture between
 * Lock and Unlock.
 */
using LibVLCSharp.Shared;
using OpenCvSharp;
using System.Runtime.InteropServices;

namespace TrackPixel;

public record VideoFrame(long Index, DateTimeOffset Time, byte[] Jpeg);
public sealed class VideoFrames : IDisposable
{
    private readonly object gate = new();
    private readonly SemaphoreSlim pixelsGate = new(1, 1);
    private readonly LinkedList<VideoFrame> frames = new();
    private readonly List<Waiter> waiters = [];
    private long index, bytes;
    private nint allocation, plane; private int width, height, pitch;
    /// <summary>
    /// The delegates are held in fields so they stay alive while native code keeps pointers to
    /// them.
    /// </summary>
    private readonly MediaPlayer.LibVLCVideoLockCb lockCb;
    public string? Error { get; private set; }
    private readonly MediaPlayer.LibVLCVideoUnlockCb unlockCb; private readonly MediaPlayer.LibVLCVideoDisplayCb displayCb;
    private readonly MediaPlayer.LibVLCVideoFormatCb formatCb; private readonly MediaPlayer.LibVLCVideoCleanupCb cleanupCb;
    public VideoFrames(MediaPlayer player) { lockCb = Lock; unlockCb = Unlock; displayCb = Display; formatCb = VideoFormat; cleanupCb = Cleanup; player.SetVideoFormatCallbacks(formatCb, cleanupCb); player.SetVideoCallbacks(lockCb, unlockCb, displayCb); }
    /// <summary>
    /// Builds an instance with no player attached; only Add, Around, Latest and Clear are usable on
    /// it.
    /// </summary>
    internal VideoFrames() { lockCb = null!; unlockCb = null!; displayCb = null!; formatCb = null!; cleanupCb = null!; }
    internal void Add(VideoFrame frame) { lock (gate) {
        frames.AddLast(frame); bytes += frame.Jpeg.Length;
        // Keeps at most 61 frames and at most 128 MiB of JPEG data, but never drops the last
        // remaining frame.
        while (frames.Count > 61 || bytes > 134217728 && frames.Count > 1) { bytes -= frames.First!.Value.Jpeg.Length; frames.RemoveFirst(); }
        // Iterates over a copy because completed waiters are removed from the list inside the
        // loop.
        foreach (var waiter in waiters.ToArray()) {
            // A waiter takes only frames after its trigger, and never the same index twice.
            if (frame.Index > waiter.Trigger && waiter.Frames.All(f => f.Index != frame.Index)) waiter.Frames.Add(frame);
            if (waiter.Frames.Count(f => f.Index > waiter.Trigger) >= waiter.After) { waiters.Remove(waiter); waiter.Done.TrySetResult(waiter.Frames.ToArray()); }
        } } }
    public VideoFrame? Latest { get { lock (gate) return frames.Last?.Value; } }
    public async Task<IReadOnlyList<VideoFrame>> Around(VideoFrame trigger, int before, int after, CancellationToken cancel) {
        Waiter waiter; lock (gate) {
            // Takes up to 30 frames before the trigger, the trigger itself, and up to 30 frames
            // after it, without duplicate indices.
            List<VideoFrame> ready = [.. frames.Where(f => f.Index < trigger.Index).TakeLast(Math.Clamp(before, 0, 30)).Append(trigger)
                .Concat(frames.Where(f => f.Index > trigger.Index).Take(Math.Clamp(after, 0, 30))).DistinctBy(f => f.Index)];
            if (ready.Count(f => f.Index > trigger.Index) >= after) return ready;
            if (waiters.Count >= 4) throw new IOException("Trop de séquences simultanées. Réduisez le nombre d’images après détection.");
            // RunContinuationsAsynchronously stops TrySetResult, which Add calls under the lock,
            // from running the awaiting code inline while the lock is held.
            waiter = new(trigger.Index, after, ready, new(TaskCreationOptions.RunContinuationsAsynchronously)); waiters.Add(waiter);
        } try {
            // Waits at most 15 seconds. If that time runs out but the caller has not cancelled,
            // the frames gathered so far are returned. A cancellation by the caller propagates.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel); timeout.CancelAfter(TimeSpan.FromSeconds(15));
            try { return await waiter.Done.Task.WaitAsync(timeout.Token); }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { lock (gate) return [.. waiter.Frames]; } }
        finally { lock (gate) waiters.Remove(waiter); } }
    /// <summary>
    /// Pending waiters are released with whatever frames they have collected so far.
    /// </summary>
    public void Clear() { lock (gate) { frames.Clear(); bytes = 0; foreach (var waiter in waiters) waiter.Done.TrySetResult(waiter.Frames.ToArray()); waiters.Clear(); } }
    /// <summary>
    /// Blocks until the previous picture has been released in Unlock, then gives LibVLC the aligned
    /// plane to write into.
    /// </summary>
    private nint Lock(nint opaque, nint planes) { pixelsGate.Wait(); Marshal.WriteIntPtr(planes, plane); return plane; }
    private uint VideoFormat(ref nint opaque, nint chroma, ref uint w, ref uint h, ref uint pitches, ref uint lines) {
        try {
            Free(); width = checked((int)w); height = checked((int)h);
            if (width <= 0 || height <= 0 || width > 8192 || height > 8192) return 0;
            // Rounds the row pitch and row count up to multiples of 32, e.g. width 1001 gives 4004
            // bytes per row, rounded to 4032. The extra 31 bytes let the plane start be rounded up
            // to a 32-byte boundary.
            pitch = (width * 4 + 31) & ~31; int aligned = (height + 31) & ~31;
            allocation = Marshal.AllocHGlobal(checked(pitch * aligned + 31)); plane = (nint)(((long)allocation + 31) & ~31L);
            // Asks LibVLC for 32-bit RGB. The returned pitch and line count tell it the padded
            // layout. Returning 0 on any failure rejects the format.
            Marshal.Copy("RV32"u8.ToArray(), 0, chroma, 4); pitches = (uint)pitch; lines = (uint)aligned; return 1;
        } catch { Free(); return 0; } }
    private void Unlock(nint opaque, nint pictures, nint planes)
    { try {
        // Wraps the native plane without copying and respects the padded pitch.
        using var bgra = Mat.FromPixelData(height, width, MatType.CV_8UC4, plane, pitch);
        using var bgr = new Mat(); Cv2.CvtColor(bgra, bgr, ColorConversionCodes.BGRA2BGR);
        Cv2.ImEncode(".jpg", bgr, out var jpeg, [new ImageEncodingParam(ImwriteFlags.JpegQuality, 95)]);
        Add(new VideoFrame(Interlocked.Increment(ref index), DateTimeOffset.Now, jpeg)); Error = null;
    } catch (Exception ex) { Error = "Image vidéo indisponible : " + ex.GetType().Name; } finally { pixelsGate.Release(); } }
    /// <summary>
    /// Does nothing, since each picture is already stored in Unlock.
    /// </summary>
    private void Display(nint opaque, nint picture) { }
    private void Cleanup(ref nint opaque) => Free();
    /// <summary>
    /// Zeroes both pointers so a repeated call, from Cleanup, VideoFormat or Dispose, does not free
    /// twice.
    /// </summary>
    private void Free() { if (allocation != 0) { Marshal.FreeHGlobal(allocation); allocation = plane = 0; } }
    public void Dispose() { Clear(); Free(); pixelsGate.Dispose(); }
    private sealed record Waiter(long Trigger, int After, List<VideoFrame> Frames, TaskCompletionSource<IReadOnlyList<VideoFrame>> Done);
}
