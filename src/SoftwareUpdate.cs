/*
 * Records used by update checking: the release offered, a check's result message and a pending
 * installer.
 */
namespace TrackPixel;

public record SoftwareRelease(int Schema, string Version, string DownloadUrl, string Sha256, long Size, string Notes);
public record UpdateCheck(SoftwareRelease? Release, string Message);
public record PendingInstaller(string Path, SoftwareRelease Release);
