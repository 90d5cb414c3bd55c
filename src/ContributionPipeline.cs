/*
 * Immutable sample records; a community example adds an event group field.
 */
namespace TrackPixel;

public record PendingSample(string Id, string Number, string Discipline);
public record CommunityExample(string Id, string Number, string Discipline, string EventGroup);
