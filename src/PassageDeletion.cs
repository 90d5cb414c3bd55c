/*
 * Removes one passage together with its photo file and keeps the saved list, the photo and the
 * caller's list consistent if a step fails. Photos outside the capture folder, or shared with
 * another passage, are refused.
 */
namespace TrackPixel;

public static class PassageDeletion
{
    public static bool Delete(List<Passage> passages, string id)
    {
        int index = passages.FindIndex(p => p.Id == id);
        if (index < 0) return false;
        var removed = passages[index];
        string photo = Path.GetFullPath(removed.Photo);
        // The trailing separator is trimmed to match GetDirectoryName output, and the photo must
        // sit directly in that folder, not in a subfolder.
        string photoDirectory = Path.GetFullPath(Data.Photos).TrimEnd(Path.DirectorySeparatorChar);
        if (!string.Equals(Path.GetDirectoryName(photo), photoDirectory, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Cette photo se trouve hors du dossier des captures. Suppression refusée.");
        if (passages.Any(p => p.Id != id && string.Equals(Path.GetFullPath(p.Photo), photo, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Cette photo est utilisée par un autre passage. Suppression refusée.");
        var remaining = passages.Where(p => p.Id != id).ToList();
        // The photo is renamed to a unique backup name first so it can be restored if saving
        // fails; the caller's list changes only after every step succeeds.
        string backup = photo + ".deleting-" + Guid.NewGuid().ToString("N");
        bool moved = false, passagesSaved = false;
        try
        {
            if (File.Exists(photo)) { File.Move(photo, backup); moved = true; }
            Data.Save("passages.json", remaining);
            passagesSaved = true;
            if (moved) File.Delete(backup);
        }
        catch
        {
            if (moved && File.Exists(backup)) File.Move(backup, photo);
            // If the list was already saved, only deleting the backup failed, so the full list is
            // written back alongside the restored photo.
            if (passagesSaved) Data.Save("passages.json", passages);
            throw;
        }
        passages.RemoveAt(index);
        return true;
    }
}
